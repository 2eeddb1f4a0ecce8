/*
 * Builds a dark store page with three stacked parts in one vertical scroll view: three routine
 * panels (schedule, rotation, photos), one row per running rotation, and a filterable grid of
 * installed wallpapers. The constructor sets up the fixed containers once. Update then hands each
 * new UiState to three section updaters. Each updater joins the state fields it draws into a
 * string, compares it with the string stored in its field, and only on a mismatch clears its
 * container and rebuilds it. The filter segments change _filter, clear the grid key and redraw
 * from the context's current state.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Cyvevio.App.UI.Store;

/// <summary>
/// Library: Routines, Rotations, Photos, and the installed wallpapers grid.
/// Each section is keyed so an unchanged state does not rebuild it.
/// </summary>
internal sealed class LibraryPage : StorePageBase
{
    /// <summary>
    /// Decides which installed wallpapers the grid keeps: Live keeps every type other than Image,
    /// Still keeps only Image, and All keeps everything.
    /// </summary>
    private enum Filter
    {
        All,
        Live,
        Still
    }

    /// <summary>
    /// One instance makes the card pictures for every section through Picture(id, size), and it
    /// receives thumbnail paths through SetThumbnail.
    /// </summary>
    private readonly EntryArt _art;
    /// <summary>
    /// Root of the scroll content. It holds the routines block, then the rotations list, then the
    /// installed section, in that order.
    /// </summary>
    private readonly StackPanel _column = new() { Spacing = 26 };
    private readonly Grid _routines = new() { ColumnSpacing = 16 };
    private readonly StackPanel _rotations = new() { Spacing = 26 };
    private readonly StackPanel _installed = new() { Spacing = 14 };
    /// <summary>
    /// Keyed by Filter.ToString(), for example "Live", because StyleSegments compares each key with
    /// _filter.ToString() to find the selected segment.
    /// </summary>
    private readonly Dictionary<string, PlainButton> _segments = new();
    /// <summary>
    /// Found inside the shelf header by BuildInstalledHeader. It stays null if the header doesn't
    /// have the expected shape, and UpdateInstalled then skips the count text.
    /// </summary>
    private TextBlock? _installedSubtitle;
    private Filter _filter = Filter.All;
    /// <summary>
    /// Starts null, so the first Update always builds the routines, and likewise for the other two
    /// keys.
    /// </summary>
    private string? _routinesKey;
    private string? _rotationsKey;
    /// <summary>
    /// Stays in _installed for the page's lifetime. Only its children are replaced, so the header
    /// above it survives grid rebuilds.
    /// </summary>
    private readonly Grid _gridHost = new();
    /// <summary>
    /// Set to null by a segment click, so the next UpdateInstalled rebuilds even when the state has
    /// not changed.
    /// </summary>
    private string? _gridKey;

    public LibraryPage(StoreContext ctx, StoreRoute route) : base(ctx, route)
    {
        RequestedTheme = ElementTheme.Dark;
        _art = new EntryArt(ctx);

        // Three equal star columns, one for each panel that UpdateRoutines places in columns 0 to
        // 2.
        for (var c = 0; c < 3; c++)
        {
            _routines.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        var routinesBlock = new StackPanel { Spacing = 14 };
        routinesBlock.Children.Add(ShelfHeader.Make(L.S("store.library.routines"),
            L.S("store.library.routines.subtitle")));
        routinesBlock.Children.Add(_routines);
        _column.Children.Add(routinesBlock);
        _column.Children.Add(_rotations);
        // Runs before _gridHost is added, so the header is the first child of _installed and the
        // grid sits below it.
        BuildInstalledHeader();
        _installed.Children.Add(_gridHost);
        _column.Children.Add(_installed);

        _column.Margin = new Thickness(StoreTheme.ContentMargin, 122, StoreTheme.ContentMargin, 48);
        var scroll = new ScrollViewer
        {
            Content = _column,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        TrackScroll(scroll);
        Children.Add(scroll);
    }

    /// <summary>
    /// The three sections are independent. Each one decides from its own key whether to rebuild, so
    /// most calls with unchanged data do little work.
    /// </summary>
    public override void Update(UiState s)
    {
        UpdateRoutines(s);
        UpdateRotations(s);
        UpdateInstalled(s);
    }

    /// <summary>
    /// No section key includes thumbnails, so this call alone never triggers a rebuild.
    /// </summary>
    public override void SetThumbnail(string id, string path) => _art.Set(id, path);

    // --- Routines --------------------------------------------------------

    private void UpdateRoutines(UiState s)
    {
        // Covers every field the three routine panels read. For example, a premium user with the
        // schedule on, rotation off and 30 minutes starts the key with "True|True|False|30|",
        // followed by the schedule as hour:minute:id, the wallpapers as id+type, the first two
        // image ids, the playlists with their devices, and what each screen shows.
        var key = string.Join("|", s.Premium.IsPremium, s.ScheduleEnabled, s.RotationEnabled, s.RotationMinutes,
            string.Join(",", s.Schedule.Select(e => $"{e.Hour}:{e.Minute}:{e.WallpaperId}")),
            string.Join(",", s.Wallpapers.Select(w => w.Id + w.Type)),
            string.Join(",", (s.Images ?? []).Take(2).Select(i => i.Id)),
            string.Join(",", (s.Playlists ?? []).Select(p => $"{p.Id}:{p.Count}:{string.Join("+", p.Devices)}")),
            string.Join(",", s.Screens.Select(x => x.Shows)));
        if (key == _routinesKey)
        {
            return;
        }

        _routinesKey = key;
        // All three panels are rebuilt together, because one shared key covers them.
        _routines.Children.Clear();

        // The array order sets the column order: schedule, then rotation, then photos.
        FrameworkElement[] panels = [SchedulePanel(s), RotationPanel(s), PhotosPanel(s)];
        for (var c = 0; c < panels.Length; c++)
        {
            Grid.SetColumn(panels[c], c);
            _routines.Children.Add(panels[c]);
        }
    }

    private FrameworkElement SchedulePanel(UiState s)
    {
        var body = new Grid { ColumnSpacing = 8 };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Only the two earliest entries of the day are drawn. For example, entries at 22:00 and
        // 07:00 put 07:00 in the first slot and 22:00 in the second.
        var entries = s.Schedule.OrderBy(e => e.MinutesOfDay).Take(2).ToList();
        for (var c = 0; c < 2; c++)
        {
            var slot = new StackPanel { Spacing = 6 };
            // If there is no entry for this slot, or EntryInfo.Find returns nothing for its
            // wallpaper id, the slot falls back to the dashed placeholder.
            if (c < entries.Count && EntryInfo.Find(s, entries[c].WallpaperId) is { } e)
            {
                slot.Children.Add(Sized(LibraryParts.MiniCard(_art.Picture(e.Id, 320), 16), 76));
                // The caption shows only the entry's hour, and photos get the generic photo label
                // instead of their title.
                slot.Children.Add(LibraryParts.Caption(L.F("store.routine.at", entries[c].Hour,
                    e.UserImage ? L.S("picker.photo") : e.Title)));
            }
            else
            {
                slot.Children.Add(Sized(LibraryParts.DashedSlot(), 76));
                // Empty slots are labelled as morning in the first column and night in the second.
                slot.Children.Add(LibraryParts.Caption(L.S(c == 0 ? "store.routine.morning" : "store.routine.night")));
            }

            Grid.SetColumn(slot, c);
            body.Children.Add(slot);
        }

        // The toggle passes the current schedule back unchanged, so flipping it only changes the
        // enabled flag.
        return RoutinePanel(L.S("store.routine.schedule"), s, s.ScheduleEnabled,
            on => Ctx.Actions.SetSchedule(on, s.Schedule), body);
    }

    private FrameworkElement RotationPanel(UiState s)
    {
        // Photos are excluded, and the first three remaining wallpapers in list order form the
        // fanned stack.
        var recent = s.Wallpapers.Where(w => !Cyvevio.Core.Stills.UserImageStore.IsUserImage(w.Id)).Take(3).ToList();
        double[] opacity = [1, 0.75, 0.5];
        var stack = new Grid { Height = 76, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        // Cards are added from last to first, so index 0 is added last and drawn on top. Traced:
        // r=0 gets angle 0, X 0, Y 6; r=1 gets angle 2, X 20, Y 3; r=2 gets angle 4, X 40, Y 0.
        for (var r = recent.Count - 1; r >= 0; r--)
        {
            var card = LibraryParts.MiniCard(_art.Picture(recent[r].Id, 280), 16);
            card.Width = 140;
            card.Height = 70;
            card.HorizontalAlignment = HorizontalAlignment.Left;
            card.VerticalAlignment = VerticalAlignment.Top;
            // Opacity falls with depth: 1, 0.75 and 0.5 for indexes 0, 1 and 2.
            card.Opacity = opacity[r];
            card.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
            var tx = new TransformGroup();
            tx.Children.Add(new RotateTransform { Angle = r * 2 });
            tx.Children.Add(new TranslateTransform { X = r * 20, Y = (2 - r) * 3 });
            card.RenderTransform = tx;
            stack.Children.Add(card);
        }

        // The placeholder is 140 by 70, the same size as a card, so the panel keeps its shape when
        // there are no wallpapers.
        if (recent.Count == 0)
        {
            stack.Children.Add(Sized(LibraryParts.DashedSlot(), 70, 140));
        }

        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(stack);
        body.Children.Add(LibraryParts.Caption(L.F("store.routine.rotation.all", s.RotationMinutes)));
        // Like the schedule toggle, this keeps the current minutes and changes only the enabled
        // flag.
        return RoutinePanel(L.S("store.routine.rotation"), s, s.RotationEnabled,
            on => Ctx.Actions.SetRotation(on, s.RotationMinutes), body);
    }

    /// <summary>
    /// Shared by the schedule and rotation panels. Both the title and the body lead to the
    /// Automation settings section, while the switch at the right calls set.
    /// </summary>
    private FrameworkElement RoutinePanel(string title, UiState s, bool setting, Action<bool> set, UIElement content)
    {
        var premium = s.Premium.IsPremium;

        var head = new Grid { ColumnSpacing = 8, Height = 24 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titleText = StoreFonts.Label(title, 15, StoreFonts.Bold, StoreTheme.Text);
        titleText.VerticalAlignment = VerticalAlignment.Center;

        // The fully transparent brush gives the wrapper a hit-testable background, so a click
        // anywhere in the title cell reaches the button, not only a click on the glyphs.
        var titleWrap = new Grid { Background = StoreTheme.Brush(StoreTheme.Black(0)) };
        titleWrap.Children.Add(titleText);
        var titleButton = new PlainButton(titleWrap, () => Ctx.Router.Go(StoreRoute.Settings(SettingsSection.Automation)))
        { HorizontalAlignment = HorizontalAlignment.Stretch };
        head.Children.Add(titleButton);

        // The gold pill takes column 1 only for users without premium. For premium users that Auto
        // column collapses to zero width.
        if (!premium)
        {
            var pill = LibraryParts.GoldPill();
            Grid.SetColumn(pill, 1);
            head.Children.Add(pill);
        }

        // The switch starts on only when the user is premium and the setting is enabled, so it
        // always starts off for users without premium.
        var toggle = new PillSwitch(premium && setting, title);
        toggle.Flipped += on =>
        {
            // Premium is re-read from the live context at flip time, because the captured state
            // may be older than the panel. IsOn is set only on success, so a declined flip leaves
            // the switch unchanged; the action itself then opens the paywall naming its feature.
            if (Ctx.State?.Premium.IsPremium ?? false)
            {
                toggle.IsOn = on;
            }
            set(on);
        };
        Grid.SetColumn(toggle.View, 2);
        head.Children.Add(toggle.View);

        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(head);

        // The body gets the same transparent hit-testable wrapper as the title, so the whole
        // content area navigates.
        var button = new PlainButton(new Grid { Background = StoreTheme.Brush(StoreTheme.Black(0)), Children = { content } },
            () => Ctx.Router.Go(StoreRoute.Settings(SettingsSection.Automation)))
        { HorizontalAlignment = HorizontalAlignment.Stretch };
        body.Children.Add(button);

        var block = new Border
        {
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(22),
            Background = StoreTheme.Brush(StoreTheme.Card),
            Child = body,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        // The rim uses radius 22, matching the card's corner radius.
        return Rim.Over(block, StoreTheme.White(0.06), 22);
    }

    private FrameworkElement PhotosPanel(UiState s)
    {
        // A null Images list counts as empty, and at most two photos are shown.
        var imgs = (s.Images ?? []).Take(2).ToList();

        var head = new Grid { ColumnSpacing = 8, Height = 24 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var name = StoreFonts.Label(L.S("store.routine.photos"), 15, StoreFonts.Bold, StoreTheme.Text);
        name.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(name);
        // This panel has no premium gating: it shows a free pill instead of the switch, and the
        // whole card goes to the Images route.
        var free = LibraryParts.FreePill();
        Grid.SetColumn(free, 1);
        head.Children.Add(free);

        var strip = new Grid { ColumnSpacing = 6 };
        strip.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        strip.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (var c = 0; c < 2; c++)
        {
            // Each of the two cells shows a photo if one exists, otherwise a dashed slot of the
            // same 76 height.
            FrameworkElement cell = c < imgs.Count
                ? Sized(LibraryParts.MiniCard(_art.Picture(imgs[c].Id, 320), 16), 76)
                : Sized(LibraryParts.DashedSlot(), 76);
            Grid.SetColumn(cell, c);
            strip.Children.Add(cell);
        }

        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(head);
        body.Children.Add(strip);
        body.Children.Add(StoreFonts.Label(PhotosCaption(s), 11, StoreFonts.Regular,
            LibraryParts.StillSoft, 0, 1, TextAlignment.Left));

        var card = new Border
        {
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(22),
            Child = body
        };
        Brush bg = new LinearGradientBrush
        {
            StartPoint = new Windows.Foundation.Point(0, 0),
            EndPoint = new Windows.Foundation.Point(1, 1),
            GradientStops =
            {
                new GradientStop { Color = StoreTheme.Rgb(27, 42, 34), Offset = 0 },
                new GradientStop { Color = StoreTheme.Rgb(29, 32, 38), Offset = 1 }
            }
        };
        card.Background = bg;
        return new PlainButton(Rim.Over(card, StoreTheme.White(0.06), 22),
            () => Ctx.Router.Go(StoreRoute.Images)) { VerticalAlignment = VerticalAlignment.Stretch };
    }

    /// <summary>
    /// Only the first playlist whose wallpaper is on at least one screen counts. For example, a
    /// 5-item playlist shown on two screens gives the rotating text with 5 and both screen names
    /// joined by ", ", then " · " and the local note.
    /// </summary>
    private static string PhotosCaption(UiState s)
    {
        var local = L.S("store.routine.photos.local");
        var p = (s.Playlists ?? []).FirstOrDefault(p =>
            s.Screens.Any(x => x.Shows == p.WallpaperId));
        if (p is not null)
        {
            var names = string.Join(", ", s.Screens
                .Where(x => x.Shows == p.WallpaperId).Select(x => LibraryParts.ScreenName(s, x)));
            return L.F("store.routine.photos.rotating", p.Count, names) + " · " + local;
        }

        return L.S("store.routine.photos.none") + " · " + local;
    }

    // --- Rotations -------------------------------------------------------

    private void UpdateRotations(UiState s)
    {
        // A playlist counts as running when any screen's Shows equals its WallpaperId.
        var running = (s.Playlists ?? []).Where(p =>
            s.Screens.Any(x => x.Shows == p.WallpaperId)).ToList();
        // Position and NextChange are part of the key, so an advance or a new change time rebuilds
        // the rows. The screen devices are included too, so moving a rotation between screens also
        // rebuilds.
        var key = string.Join(",", running.Select(p =>
            $"{p.Id}:{p.Count}:{p.Position}:{p.NextChange}:" +
            string.Join("+", s.Screens.Where(x => x.Shows == p.WallpaperId).Select(x => x.Device))));
        if (key == _rotationsKey)
        {
            return;
        }

        _rotationsKey = key;
        _rotations.Children.Clear();
        // Collapsed when nothing is running, so the empty panel takes no room in the column.
        _rotations.Visibility = running.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        foreach (var p in running)
        {
            _rotations.Children.Add(RotationRow(s, p));
        }
    }

    private FrameworkElement RotationRow(UiState s, UiPlaylist p)
    {
        // The screens showing this playlist's wallpaper. The same screens are used for the status
        // text and for the edit call.
        var screens = s.Screens.Where(x => x.Shows == p.WallpaperId).ToList();
        var row = new Grid { ColumnSpacing = 14 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = new Grid
        {
            Width = 40,
            Height = 40,
            Background = StoreTheme.Brush(StoreTheme.WithAlpha(StoreTheme.Still, 0.14)),
            CornerRadius = new CornerRadius(20)
        };
        icon.Children.Add(LibraryParts.Centered(StoreIcons.View(StoreIcon.Rotate, 16, 2.2, StoreTheme.Still)));
        row.Children.Add(icon);

        // All returns true on an empty item list, so a playlist with no items gets the photos-only
        // status text.
        var fromPhotos = p.Playlist.Items.All(Cyvevio.Core.Stills.UserImageStore.IsUserImage);
        var labels = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        labels.Children.Add(StoreFonts.Label(L.F(fromPhotos ? "rotation.status" : "rotation.status.mixed", p.Count), 15,
            StoreFonts.Semibold, StoreTheme.Text));
        // Joins the screen names, then either the time left until the next change or the launch
        // text when NextChange is null.
        labels.Children.Add(StoreFonts.Label(string.Join(", ", screens.Select(x => LibraryParts.ScreenName(s, x))) + " · " +
            (p.NextChange is { } next ? L.F("rotation.status.next", StoreFormat.Duration(next)) : L.S("rotation.status.launch")),
            12, StoreFonts.Regular, StoreTheme.Muted));
        Grid.SetColumn(labels, 1);
        row.Children.Add(labels);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        actions.Children.Add(LibraryParts.CapsuleButton(L.S("rotation.next"), () => Ctx.Actions.AdvancePlaylist(p.Id), false, 40, 13));
        // Passes null when the playlist is on every screen, otherwise the devices showing it. For
        // example, with 3 screens and 2 showing it, a list of those 2 devices is passed.
        actions.Children.Add(LibraryParts.CapsuleButton(L.S("rotation.editAction"),
            () => StoreRotation.Open(Ctx, p.Playlist, p.Playlist.Items,
                screens.Count == s.Screens.Count ? null : screens.Select(x => x.Device).ToList()),
            false, 40, 13));
        actions.Children.Add(LibraryParts.CapsuleButton(L.S("rotation.stop"), () => Ctx.Actions.StopPlaylist(p.Id), false, 40, 13));
        Grid.SetColumn(actions, 2);
        row.Children.Add(actions);

        return Rim.Over(new Border
        {
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(StoreTheme.CardRadius),
            Background = StoreTheme.Brush(StoreTheme.Card),
            Child = row
        }, StoreTheme.White(0.06), StoreTheme.CardRadius);
    }

    // --- Installed header + grid -------------------------------------------

    private void BuildInstalledHeader()
    {
        var seg = new StackPanel { Orientation = Orientation.Horizontal };
        // Each tuple pairs a filter with the localization key that StyleSegments later reads back
        // from Tag.
        foreach (var (f, key) in new[]
        {
            (Filter.All, "store.explore.all"),
            (Filter.Live, "store.explore.live"),
            (Filter.Still, "store.explore.still")
        })
        {
            // The empty Border is only a starting point: StyleSegments replaces the content of
            // every segment.
            var item = new PlainButton(new Border(), () =>
            {
                _filter = f;
                StyleSegments();
                // Clearing the key forces a rebuild with the new filter. If Ctx.State is null,
                // nothing is drawn now, and the next Update rebuilds because the key is still
                // null.
                _gridKey = null;
                if (Ctx.State is { } now)
                {
                    UpdateInstalled(now);
                }
            }) { Tag = key };
            _segments[f.ToString()] = item;
            seg.Children.Add(item);
        }

        // Gives the segments their first content, with All selected as in the field's initial
        // value.
        StyleSegments();
        var pill = new Border
        {
            Padding = new Thickness(4),
            CornerRadius = new CornerRadius(19),
            Background = StoreTheme.Brush(StoreTheme.White(0.07)),
            Child = seg,
            VerticalAlignment = VerticalAlignment.Center
        };

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        actions.Children.Add(pill);
        actions.Children.Add(LibraryParts.GlassCapsule(StoreIcon.Rotate, 2.2, L.S("store.library.newRotation"),
            () => StoreRotation.Open(Ctx, null, [], null)));
        actions.Children.Add(LibraryParts.GlassCapsule(StoreIcon.Plus, 2.4, L.S("store.library.import"),
            () => LibraryParts.Import(Ctx), help: L.S("tab.installed.import.help")));

        // The single space is a placeholder subtitle that UpdateInstalled overwrites with the
        // count.
        var header = ShelfHeader.Make(L.S("store.library.installed"), " ", actions);
        // Expects the header's first child to be a StackPanel with the subtitle at index 1. Each
        // as-cast yields null on a type mismatch.
        _installedSubtitle = ((header.Children[0] as StackPanel)?.Children[1]) as TextBlock;
        _installed.Children.Add(header);
    }

    private void StyleSegments()
    {
        // Rebuilds every segment's content. The selected one gets a Text-coloured background with
        // bold Ink text, and the others get a transparent background with regular light text.
        foreach (var (key, item) in _segments)
        {
            var on = key == _filter.ToString();
            var text = StoreFonts.Label(L.S((string)item.Tag!), 12, on ? StoreFonts.Bold : StoreFonts.Regular,
                on ? StoreTheme.Ink : StoreTheme.Rgb(223, 226, 231), 0, 1, TextAlignment.Left);
            text.VerticalAlignment = VerticalAlignment.Center;
            item.Content = new Border
            {
                Height = 30,
                Padding = new Thickness(14, 0, 14, 0),
                CornerRadius = new CornerRadius(15),
                Background = StoreTheme.Brush(on ? StoreTheme.Text : StoreTheme.Black(0)),
                Child = text
            };
        }
    }

    private void UpdateInstalled(UiState s)
    {
        // Photos are left out of both the count and the grid. The subtitle shows this count
        // together with AppController.MaxStars.
        var all = s.Wallpapers.Where(w => !Cyvevio.Core.Stills.UserImageStore.IsUserImage(w.Id)).ToList();
        if (_installedSubtitle is not null)
        {
            _installedSubtitle.Text = L.F("store.library.installed.subtitle", all.Count, AppController.MaxStars);
        }

        var filtered = all.Where(w => _filter switch
        {
            Filter.Live => w.Type != Cyvevio.Core.Package.WallpaperType.Image,
            Filter.Still => w.Type == Cyvevio.Core.Package.WallpaperType.Image,
            _ => true
        }).ToList();

        // Counted over all wallpapers, not only the filtered ones, so the star limit holds
        // whichever filter is active.
        var starredCount = all.Count(w => w.Starred);
        // The ids that some screen is currently showing, used both for the on-screen border and in
        // the key.
        var showing = s.Screens.Select(EntryInfo.Showing).ToHashSet();
        // Besides each card's own fields, the star count is added because it changes canStarMore
        // on every card. Starring a wallpaper hidden by the filter still rebuilds the visible
        // ones.
        var key = string.Join(",", filtered.Select(w => $"{w.Id}:{w.Title}:{w.Starred}:{w.Locked}:{showing.Contains(w.Id)}")) + $"|{starredCount}";
        if (key == _gridKey)
        {
            return;
        }

        _gridKey = key;
        _gridHost.Children.Clear();
        // An empty result replaces the grid with a centred message held by 60 above and below.
        if (filtered.Count == 0)
        {
            var empty = StoreFonts.Label(L.S("store.library.empty"), 13, StoreFonts.Regular, StoreTheme.Muted,
                0, 1, TextAlignment.Center);
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            empty.Margin = new Thickness(0, 60, 0, 60);
            _gridHost.Children.Add(empty);
            return;
        }

        var grid = new CardGrid();
        foreach (var w in filtered)
        {
            // canStarMore is worked out once for the whole grid. When starredCount reaches
            // MaxStars, every unstarred card's star button is disabled.
            grid.Children.Add(EntryCard(w, showing.Contains(w.Id), starredCount < AppController.MaxStars));
        }

        _gridHost.Children.Add(grid);
    }

    private FrameworkElement EntryCard(UiWallpaper w, bool onScreen, bool canStarMore)
    {
        // Hover swaps a small star badge in.
        var art = new Grid { CornerRadius = new CornerRadius(16) };
        art.Children.Add(_art.Picture(w.Id, 400));
        // Not hit-testable, so clicks pass through to the art. A wallpaper that is on screen gets
        // a 2-pixel border in the text colour, and the others get a faint 1-pixel one.
        var edge = new Border
        {
            CornerRadius = new CornerRadius(16),
            IsHitTestVisible = false,
            BorderBrush = StoreTheme.Brush(onScreen ? StoreTheme.Text : StoreTheme.White(0.07)),
            BorderThickness = new Thickness(onScreen ? 2 : 1)
        };
        var face = new Grid();
        face.Children.Add(art);
        face.Children.Add(edge);

        var tile = new PlainButton(face, () => Ctx.Router.Go(StoreRoute.Wallpaper(w.Id)), w.Title);

        var layered = new Grid();
        layered.Children.Add(StoreShadow.Wrap(tile, StoreTheme.Black(0.30), 13, 12, 16, 0));
        var star = LibraryParts.Star(12, w.Starred ? StoreTheme.Premium : StoreTheme.White(0.85));
        var starBg = new Grid
        {
            Width = 24,
            Height = 24,
            Background = StoreTheme.Brush(StoreTheme.Rgba(10, 11, 14, 0.55)),
            CornerRadius = new CornerRadius(12)
        };
        starBg.Children.Add(LibraryParts.Centered(star));
        // Only an unstarred card can be at the limit. A starred card stays enabled so it can be
        // unstarred.
        var atLimit = !w.Starred && !canStarMore;
        // The third argument picks the unpin text, the menu-full text with the limit, or the pin
        // text.
        var starButton = new PlainButton(starBg, () => Ctx.Actions.ToggleStar(w.Id),
            w.Starred ? L.S("win.action.unpin")
            : atLimit ? L.F("win.menuFull", AppController.MaxStars)
            : L.S("win.action.pin"))
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8),
            IsEnabled = !atLimit,
            Visibility = w.Starred ? Visibility.Visible : Visibility.Collapsed
        };
        if (atLimit)
        {
            // The dimmed background marks the disabled state at the limit.
            starBg.Opacity = 0.5;
        }
        layered.Children.Add(starButton);
        if (w.Locked)
        {
            var pro = StoreBadge.Make(BadgeKind.Premium);
            pro.HorizontalAlignment = HorizontalAlignment.Right;
            pro.Margin = new Thickness(8);
            pro.IsHitTestVisible = false;
            layered.Children.Add(pro);
        }

        layered.PointerEntered += (_, _) => starButton.Visibility = Visibility.Visible;
        // w.Starred is captured when the card is built. A change in Starred changes the grid key,
        // so the card is rebuilt rather than going stale.
        layered.PointerExited += (_, _) => starButton.Visibility = w.Starred ? Visibility.Visible : Visibility.Collapsed;
        // The flyout is built for each card with that card's wallpaper id and this page.
        layered.ContextFlyout = LibraryParts.EntryMenu(Ctx, w.Id, this, true);
        return layered;
    }

    /// <summary>
    /// Always sets the height. The width is set only when one is passed, and the element is then
    /// aligned left; the NaN default leaves the width to layout.
    /// </summary>
    private static FrameworkElement Sized(FrameworkElement e, double height, double width = double.NaN)
    {
        e.Height = height;
        if (!double.IsNaN(width))
        {
            e.Width = width;
            e.HorizontalAlignment = HorizontalAlignment.Left;
        }

        return e;
    }
}
