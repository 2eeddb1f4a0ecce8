using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;

namespace Cyvevio.App.UI.Store;

/// <summary>The panel behind the tray icon — a small preview of what each screen
/// is showing, and the common actions.</summary>
internal sealed class TrayPanel : Grid, IUiSatellite
{
    private readonly StoreContext _ctx;
    private readonly Action<StoreRoute> _open;
    private readonly Action _dismiss;
    private readonly StackPanel _body = new() { Spacing = 12 };
    private readonly Dictionary<string, string> _thumbs = new();

    public TrayPanel(StoreContext ctx, Action<StoreRoute> open = null, Action dismiss = null, double radius = 22)
    {
        _ctx = ctx;
        _open = open;
        _dismiss = dismiss;
        Width = 360;
        RequestedTheme = ElementTheme.Dark;
        // TallaRia's own dark surface with an Ink-Print rim — a menu panel, not an
        // acrylic sample of the desktop behind it.
        var inner = new Border
        {
            CornerRadius = new CornerRadius(radius),
            Background = StoreTheme.Brush(StoreTheme.Rgba(32, 34, 40, 0.78))!,
            Padding = new Thickness(12),
            Child = _body
        };
        Children.Add(Rim.Over(inner, StoreTheme.White(0.16), radius, 1));
        Loaded += (_, _) =>
        {
            // Registered only while loaded, so an unloaded panel stops receiving state pushes.
            UiSatellites.Add(this);
            Onboarding.DevRender.Later(this, "tray", 1.5);
        };
        // Without removal the satellite list would keep the closed panel alive and keep updating
        // it.
        Unloaded += (_, _) => UiSatellites.Remove(this);
        // Drawn once at construction so the panel has content before any state arrives.
        Render();
    }

    private ITrayActions Tray => _ctx.Actions as ITrayActions;

    public void Update(UiState state)
    {
        _ctx.State = state;
        Render();
    }

    public void SetThumbnail(string id, string path)
    {
        // A later path for the same id replaces the earlier one.
        _thumbs[id] = path;
        Render();
    }

    private void Dismiss() => _dismiss?.Invoke();

    /// <summary>Opening a page hides the panel too — it has done its job.</summary>
    private void Open(StoreRoute route)
    {
        // A supplied open handler replaces the router, letting the host navigate its own way.
        if (_open != null) _open(route); else _ctx.Router.Go(route);
        Dismiss();
    }

    private static readonly Windows.UI.Color Dim = StoreTheme.Rgb(174, 179, 188);
    private static readonly Windows.UI.Color ItemText = StoreTheme.Rgb(227, 230, 235);

    private void Render()
    {
        // Every render rebuilds the whole panel from state, so Update and SetThumbnail each redraw
        // everything.
        _body.Children.Clear();

        var s = _ctx.State;
        // Always a full-width strip — at −48 px the icon, the wordmark and the badge
        // collide — with the name vertically centred against the icon, not the row as a whole.
        var header = new Grid { ColumnSpacing = 10, Margin = new Thickness(8, 4, 8, 0) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var icon = Path.Combine(Settings.AppFolder, "Assets", "AppIcon-128.png");
        var bevel = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(7) };
        if (File.Exists(icon))
            bevel.Child = new Image { Source = new BitmapImage(new Uri(icon)) { DecodePixelWidth = 52 }, Stretch = Stretch.UniformToFill };
        header.Children.Add(bevel);
        var title = StoreFonts.Label("TallaRia", 14, StoreFonts.Bold, StoreTheme.Text, 0);
        title.VerticalAlignment = VerticalAlignment.Center;
        // No trimming: the wordmark must never show an ellipsis; the star column gives it the
        // room.
        title.TextTrimming = TextTrimming.None;
        Grid.SetColumn(title, 1);
        header.Children.Add(title);
        // The badge hides while AlphaOpen is set even for premium users.
        if (s?.Premium is { IsPremium: true, AlphaOpen: false })
        {
            var badge = Capsule.Round(new Border
            {
                Padding = new Thickness(8, 3, 8, 3),
                Background = StoreTheme.Gold(),
                VerticalAlignment = VerticalAlignment.Center,
                Child = StoreFonts.Label(L.S("badge.premium"), 10, StoreFonts.Heavy, StoreTheme.GoldInk, 0.8)
            });
            Grid.SetColumn(badge, 2);
            header.Children.Add(badge);
        }
        _body.Children.Add(header);

        // Everything below reads state, so with no state only the header is drawn.
        if (s == null) return;   // headless — the chrome is enough to check the look

        var screens = new StackPanel();
        for (var i = 0; i < s.Screens.Count; i++) screens.Children.Add(ScreenRow(s, s.Screens[i], i == 0));
        _body.Children.Add(screens);

        // Instant favourites under the screens: the highlighted ones when there are any,
        // otherwise the current screen's lineup topped up to five.
        var entries = MenuEntries(s);
        if (entries.Count > 0)
        {
            var favs = new StackPanel { Spacing = 8 };
            var favHead = StoreFonts.Label(L.S("store.menu.favorites"), 11, StoreFonts.Bold, Dim, 0.8);
            favHead.Margin = new Thickness(8, 0, 8, 0);
            favs.Children.Add(favHead);
            var fav = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(8, 0, 8, 0) };
            // The highlight only marks the first screen's wallpaper, even with several screens.
            var current = s.Screens.FirstOrDefault()?.Shows;
            foreach (var e in entries)
            {
                var on = e.Id == current;
                // The wallpaper itself behind the hover label — a strip of names is not
                // how people recognise their screen saver.
                var tile = new Grid { Width = 58, Height = 58, CornerRadius = new CornerRadius(12), Background = StoreTheme.Brush(StoreTheme.CardRaised)! };
                var shown = Thumb(e.Id, e.Thumbnail);
                // Decode width 116 is twice the 58 px tile, for the same reason.
                if (shown != null) tile.Children.Add(Picture(shown, 116));
                fav.Children.Add(new PlainButton(Rim.Over(tile, on ? StoreTheme.Text : StoreTheme.White(0.12), 12, on ? 2 : 1),
                    () => { _ctx.Log($"tray panel: favourite {e.Id}"); _ctx.Actions.Pick(e.Id); Dismiss(); }, e.Title));
            }
            favs.Children.Add(fav);
            _body.Children.Add(favs);
        }

        // Four actions that never change place; on/off is carried by colour, and
        // the plate lifts when the button is on.
        var actions = new Grid { ColumnSpacing = 8 };
        // Equal star columns give each of the four actions a quarter of the width.
        for (var i = 0; i < 4; i++) actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        void Action(int col, string glyph, string title, bool on, Action run)
        {
            var item = QuickAction(glyph, title, on, run);
            Grid.SetColumn(item, col);
            actions.Children.Add(item);
        }
        // The lambda captures this render's state, so each toggle flips the value it was drawn
        // with; a fresh Update rebuilds the button with the new value.
        Action(0, s.Frozen ? "\uE768" : "\uE769", L.S(s.Frozen ? "store.menu.resume" : "store.menu.pause"), s.Frozen, () => _ctx.Actions.SetFrozen(!s.Frozen));
        // Tray is null when the actions do not implement ITrayActions; Next, update, feedback and
        // quit then do nothing.
        Action(1, "\uE893", L.S("store.menu.next"), false, () => Tray?.Next(1));
        Action(2, "\uE8D6", L.S("store.settings.music"), s.ReactToMusic, () => _ctx.Actions.SetReactToMusic(!s.ReactToMusic));
        Action(3, "\uEB9F", L.S("store.menu.photos"), false, () => Open(StoreRoute.Images));
        _body.Children.Add(actions);

        var rest = new StackPanel { Padding = new Thickness(0, 6, 0, 0) };
        var update = Tray?.UpdateVersion;
        if (update != null)
            rest.Children.Add(Item(L.F("store.menu.update", update), StoreTheme.Still, () => { Tray?.RestartToUpdate(); Dismiss(); }));
        rest.Children.Add(Item(L.S("menu.open"), ItemText, () => Open(StoreRoute.Home)));
        rest.Children.Add(Item(L.S("store.menu.settings"), ItemText, () => Open(StoreRoute.Settings())));
        rest.Children.Add(Item(L.S("feedback.send"), ItemText, () => { Tray?.SendFeedback(); Dismiss(); }));
        // Dismiss runs before Quit so the panel is gone while the app shuts down.
        rest.Children.Add(Item(L.S("menu.quit"), ItemText, () => { Dismiss(); Tray?.Quit(); }));
        var foot = new Grid();
        foot.Children.Add(rest);
        // An Ink-Print hairline parts the sacred actions from the secondary ones —
        // the rule that usually reads "there are more items below, scroll" again.
        foot.Children.Add(new Border
        {
            Height = 1,
            VerticalAlignment = VerticalAlignment.Top,
            Background = StoreTheme.Brush(StoreTheme.White(0.10))!
        });
        _body.Children.Add(foot);
    }

    /// <summary>The asset a screen card can show: the tray hands thumbnails over after the
    /// first render, so on the very first paint none is known and every card would start
    /// out blank — the ones stored in the wallpaper list cover that.</summary>
    private string Thumb(string id, string known) =>
        known ?? _thumbs.GetValueOrDefault(id) ?? _ctx.Thumbnails.GetValueOrDefault(id);

    /// <summary>
    /// DecodePixelType.Physical makes the decode width count device pixels, not scaled ones.
    /// </summary>
    private static Image Picture(string path, int decode)
        => new() { Stretch = Stretch.UniformToFill, Source = new BitmapImage { UriSource = new Uri(path), DecodePixelWidth = decode, DecodePixelType = DecodePixelType.Physical } };

    /// <summary>What the submenu offers: the wallpapers the user starred, or — with nothing
    /// starred — the current screen's lineup topped up with other entries to five. Never
    /// the whole gallery: instant favourites are five picks, not a second gallery.</summary>
    private static List<UiWallpaper> MenuEntries(UiState s)
    {
        var all = s.Wallpapers;
        // With five or fewer wallpapers the whole list is the menu, starred or not; the five-pick
        // cap only applies above that.
        if (all.Count <= 5) return all.ToList();
        var starred = all.Where(w => w.Starred).ToList();
        if (starred.Count > 0) return starred;
        // OfType drops screens showing nothing, so a null id never matches a wallpaper.
        var current = s.Screens.Select(x => x.Shows).OfType<string>().ToHashSet();
        var first = all.Where(w => current.Contains(w.Id)).ToList();
        // Take never goes negative: when more than five screens show distinct wallpapers, first
        // already exceeds five and fill adds nothing. Example: two shown ids, fill takes three
        // others, menu holds five.
        var fill = all.Where(w => !current.Contains(w.Id)).Take(Math.Max(0, 5 - first.Count));
        var menu = new List<UiWallpaper>(first);
        menu.AddRange(fill);
        return menu;
    }

    /// <summary>What a screen shows, as a title + thumbnail + whether it is a still.</summary>
    private (string Title, string Thumbnail, bool Still) Content(UiState s, UiScreen screen)
    {
        var id = screen.Shows;
        if (id == null) return ("", null, false);
        if (Cyvevio.Core.Stills.Playlist.IsPlaylist(id))
        {
            var p = s.Playlists?.FirstOrDefault(x => x.WallpaperId == id);
            if (p != null)
            {
                // The item this screen shows; when that is not known ShowingId gives the playlist's
                // own id, which has no current picture.
                var shown = ImagesKit.ShowingId(s, screen);
                var current = shown == id ? null : shown;
                var path = current == null
                    ? null
                    : s.Images?.FirstOrDefault(i => i.Id == current)?.Path
                      ?? Thumb(current, s.Wallpapers.FirstOrDefault(w => w.Id == current)?.Thumbnail);
                return (L.F("rotation.status", p.Count), path, true);
            }
        }
        var image = s.Images?.FirstOrDefault(i => i.Id == id);
        if (image != null) return (image.Title, image.Path, true);
        var wall = s.Wallpapers.FirstOrDefault(x => x.Id == id) ?? s.Lineup?.FirstOrDefault(x => x.Id == id);
        // An id found in neither list still gets a card: the id itself stands in for the title,
        // and only a thumbnail handed over by the tray can fill the picture.
        return (wall?.Title ?? id, wall == null ? Thumb(id, null) : Thumb(wall.Id, wall.Thumbnail), wall?.Type == Cyvevio.Core.Package.WallpaperType.Image);
    }

    /// <summary>One row per screen: its thumbnail, its name, what it shows and whether that is live or still.</summary>
    private Border ScreenRow(UiState s, UiScreen screen, bool first)
    {
        var (title, thumb, still) = Content(s, screen);
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var preview = new Grid { Width = 64, Height = 40, CornerRadius = new CornerRadius(8), Background = StoreTheme.Brush(StoreTheme.CardRaised)! };
        // 128 is twice the 64 px preview width.
        if (thumb != null) preview.Children.Add(Picture(thumb, 128));
        row.Children.Add(Rim.Over(preview, StoreTheme.White(0.12), 8, 1));
        var labels = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        labels.Children.Add(StoreFonts.Label(screen.Name, 11, StoreFonts.Regular, Dim));
        labels.Children.Add(StoreFonts.Label(title, 13, StoreFonts.Semibold, StoreTheme.Text));
        Grid.SetColumn(labels, 1);
        row.Children.Add(labels);
        var type = L.S(still ? "badge.still" : "badge.live");
        // Lower-cased first, then title-cased in the current culture, so a badge string in
        // capitals reads as a word.
        var kind = StoreFonts.Label(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(type.ToLowerInvariant()), 11, StoreFonts.Regular, still ? StoreTheme.Still : StoreTheme.Live);
        kind.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(kind, 2);
        row.Children.Add(kind);
        // Only the first screen gets the lifted plate; later rows keep a transparent one so all
        // rows align.
        return new Border { Padding = new Thickness(8), CornerRadius = new CornerRadius(12), Background = StoreTheme.Brush(first ? StoreTheme.White(0.07) : StoreTheme.White(0))!, Child = row };
    }

    /// <summary>One action: an icon above its title, the icon plate lifting when the action is on.</summary>
    private PlainButton QuickAction(string glyph, string title, bool on, Action run)
    {
        var inner = run;
        // Wrapping here logs every action with its title before running it.
        run = () => { _ctx.Log($"tray panel: {title}"); inner(); };
        var column = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        column.Children.Add(new FontIcon { Glyph = glyph, FontSize = 15, Foreground = StoreTheme.Brush(StoreTheme.Text)!, HorizontalAlignment = HorizontalAlignment.Center });
        var label = StoreFonts.Label(title, 11, StoreFonts.Regular, StoreTheme.Text, align: TextAlignment.Center);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        column.Children.Add(label);
        var plate = new Border
        {
            Height = 54,
            CornerRadius = new CornerRadius(14),
            Background = StoreTheme.Brush(StoreTheme.White(on ? 0.16 : 0.08))!,
            Child = column
        };
        var button = new PlainButton(plate, run, title) { HorizontalAlignment = HorizontalAlignment.Stretch };
        // Pressed lifts the plate to 0.20; release returns it to the on or off level it was drawn
        // with.
        button.Pressed += p => plate.Background = StoreTheme.Brush(StoreTheme.White(p ? 0.20 : (on ? 0.16 : 0.08)))!;
        return button;
    }

    /// <summary>A row with a proper hover plate and full-width hit area — the native NSMenu feel,
    /// not a caption on its own.</summary>
    private PlainButton Item(string title, Color color, Action run)
    {
        var inner = run;
        run = () => { _ctx.Log($"tray panel: {title}"); inner(); };
        var text = StoreFonts.Label(title, 13, StoreFonts.Regular, color);
        var plate = new Border
        {
            Padding = new Thickness(10, 7, 10, 7),
            CornerRadius = new CornerRadius(8),
            Background = StoreTheme.Brush(StoreTheme.White(0))!,
            Child = text
        };
        var button = new PlainButton(plate, run) { HorizontalAlignment = HorizontalAlignment.Stretch };
        button.PointerEntered += (_, _) => { plate.Background = StoreTheme.Brush(StoreTheme.White(0.10))!; text.Foreground = StoreTheme.Brush(StoreTheme.White(1))!; };
        // Leaving restores the row's own colour, so the update item goes back to its accent.
        button.PointerExited += (_, _) => { plate.Background = StoreTheme.Brush(StoreTheme.White(0))!; text.Foreground = StoreTheme.Brush(color)!; };
        return button;
    }
}
