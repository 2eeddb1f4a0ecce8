/*
 * Draws each connected monitor as an illustrated display showing its current wallpaper, with a
 * detail panel under the selected one. Update builds a text signature from the screens, wallpapers
 * and playlists and rebuilds everything only when that signature changes. Clicking a monitor
 * stores its device and runs Update again with the context's state. Describe produces one Content
 * record that the monitor tile, its chip and the panel all read, so the caption and the panel
 * always agree. The panel shows up to six thumbnails and action buttons that depend on whether the
 * screen is running a rotation.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Cyvevio.Core.Package;
using Cyvevio.Core.Stills;
using Windows.Foundation;
using Grid=Microsoft.UI.Xaml.Controls.Grid;

namespace Cyvevio.App.UI.Store;

/// <summary>Screens — the physical monitors. Half illustration, half the rotation each display is on.</summary>
internal sealed class ScreensPage : StorePageBase
{
    /// <summary>
    /// Picture source shared by the monitor tiles and the panel thumbnails; SetThumbnail passes
    /// image paths into it by id.
    /// </summary>
    private readonly EntryArt _art;
    private readonly Grid _displays;
    private readonly Grid _panelHost;
    /// <summary>
    /// Device picked by a click; stays null until then, and Current falls back to the first screen.
    /// </summary>
    private string? _selected;
    /// <summary>
    /// Signature of the last rendered state; it starts null, so the first Update always builds.
    /// </summary>
    private string? _key;

    public ScreensPage(StoreContext ctx, StoreRoute route) : base(ctx, route)
    {
        _displays = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top };
        _panelHost = new Grid { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(StoreTheme.ContentMargin, 0, StoreTheme.ContentMargin, 40) };
        RequestedTheme = ElementTheme.Dark;
        _art=new EntryArt(ctx);

        var head = new StackPanel { Margin = new Thickness(StoreTheme.ContentMargin, 126, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top, Spacing = 6 };
        head.Children.Add(StoreFonts.Label(L.S("store.screens.heading"), 34,
            StoreFonts.Heavy, StoreTheme.Text, -0.8));
        head.Children.Add(StoreFonts.Label(L.S("store.screens.subtitle"), 14,
            StoreFonts.Regular, LibraryParts.Secondary));
        Children.Add(head);

        _displays.Margin = new Thickness(0, 222, 0, 0);
        Children.Add(_displays);
        Children.Add(_panelHost);
    }

    /// <summary>
    /// If the selected device is no longer connected, or nothing was selected, this picks the first
    /// screen; it returns null only when there are no screens.
    /// </summary>
    private UiScreen? Current(UiState s) =>
        s.Screens.FirstOrDefault(x => x.Device == _selected) ?? s.Screens.FirstOrDefault();

    public override void Update(UiState s)
    {
        var cur = Current(s);
        // _selected is part of the signature, so changing the selection alone forces a rebuild; a
        // null playlist list counts as empty.
        var key = string.Join("|", _selected,
            string.Join(",", s.Screens.Select(x => $"{x.Device}:{x.Name}:{x.Shows}:{x.Showing}")),
            string.Join(",", s.Wallpapers.Select(w => $"{w.Id}:{w.Starred}:{w.Locked}")),
            string.Join(",", (s.Playlists ?? []).Select(p => $"{p.Id}:{p.Count}:{p.Position}:{p.NextChange}:{p.Playlist.Minutes}")));
        // Unchanged signature means nothing visible changed, so the existing elements are kept
        // instead of rebuilt.
        if (key == _key) return;
        _key = key;

        // The same cur drives the highlight and the panel, so the outlined monitor is always the
        // one described below.
        BuildDisplays(s, cur);
        _panelHost.Children.Clear();
        if (cur is not null) _panelHost.Children.Add(Panel(s, cur));
    }

    public override void SetThumbnail(string id, string? path) => _art.Set(id, path);

    private void Select(string device)
    {
        _selected = device;
        // With no current state only the field changes, and the next Update uses it; otherwise the
        // changed key makes this Update rebuild at once.
        if (Ctx.State is { } s) Update(s);
    }

    /// <summary>The single description both the monitor caption and the panel draw from.</summary>
    private sealed record Content(string Title, string Detail, bool IsStill, string? PictureId,
        UiPlaylist? Playlist, string PanelDetail);

    /// <summary>
    /// Rotation case applies only when Shows maps to a playlist id found in s.Playlists; the
    /// picture is then screen.Showing, the item currently on screen. Any other value is looked up
    /// as a single entry, and the title falls back to the raw Shows id, then to an empty string.
    /// </summary>
    private static Content Describe(UiState s, UiScreen screen)
    {
        if (screen.Shows is { } sid && Cyvevio.Core.Stills.Playlist.PlaylistId(sid) is { } pid
            && (s.Playlists ?? []).FirstOrDefault(p => p.Id == pid) is { } pl)
        {
            // Without a scheduled NextChange the rotation is described by the launch status text
            // instead of a countdown.
            var next = pl.NextChange is { } n ? L.F("rotation.status.next", StoreFormat.Duration(n)) : L.S("rotation.status.launch");
            return new(L.F("rotation.status", pl.Count), LibraryParts.CapitalizedFirst(L.S("badge.still").ToLower(System.Globalization.CultureInfo.CurrentCulture)) + " · " + next,
                true, screen.Showing, pl,
                pl.Playlist.Minutes == 0 ? LibraryParts.CapitalizedFirst(L.S("rotation.status.launch"))
                    : L.F("store.screens.every", LibraryParts.Interval(pl.Playlist.Minutes)) + " · " + next);
        }

        var info = EntryInfo.Find(s, screen.Shows);
        // An entry that can't be found is treated as live, not still.
        var still = info?.IsStill ?? false;
        var kind = LibraryParts.CapitalizedFirst(L.S(still ? "badge.still" : "badge.live").ToLower(System.Globalization.CultureInfo.CurrentCulture));
        return new(info?.Title ?? screen.Shows ?? "", kind, still, info?.Id, null, kind);
    }

    private void BuildDisplays(UiState s, UiScreen? cur)
    {
        _displays.Children.Clear();
        _displays.ColumnDefinitions.Clear();
        // Tiles are 480 wide with 36 gaps, and k shrinks the row to fit 1152 without ever
        // enlarging it. Three screens: 3*480+2*36=1512, k=1152/1512≈0.76, so tiles are about 366
        // wide. Two screens total 996, so k=1. With no screens the Max keeps the division finite.
        const double w = 480, gap = 36;
        var n = s.Screens.Count;
        var natural = n * w + Math.Max(0, n - 1) * gap;
        var k = Math.Min(1, 1152 / Math.Max(natural, 1));
        _displays.ColumnSpacing = gap * k;

        for (int i = 0; i < n; i++)
        {
            _displays.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var screen = s.Screens[i];
            var tile = Display(s, screen, screen.Device == cur?.Device, k);
            // Copied to a local so each button's closure keeps its own device.
            var device = screen.Device;
            var button = new PlainButton(tile, () => Select(device), LibraryParts.ScreenName(s, screen)) { VerticalAlignment = VerticalAlignment.Bottom };
            Grid.SetColumn(button, i);
            _displays.Children.Add(button);
        }
    }

    /// <summary>
    /// Layers the picture, the medium chip and an outline inside a scaled frame, then adds a stand,
    /// a base bar and the screen name; the selected monitor gets a 3-pixel text-colored outline and
    /// a bold name.
    /// </summary>
    private FrameworkElement Display(UiState s, UiScreen screen, bool on, double k)
    {
        var info = Describe(s, screen);
        var picture = info.PictureId is null
            ? new Grid { Background = StoreTheme.Brush(StoreTheme.CardRaised) }
            : _art.Picture(info.PictureId, 960);

        // 480 by 270 keeps a 16:9 frame at every scale.
        var frame = new Grid { Width = 480 * k, Height = 270 * k, CornerRadius = new CornerRadius(14) };
        frame.Children.Add(picture);

        var tag = MediumTag(info);
        tag.Margin = new Thickness(12 * k);
        frame.Children.Add(tag);

        frame.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(14),
            IsHitTestVisible = false,
            BorderBrush = StoreTheme.Brush(on ? StoreTheme.Text : StoreTheme.White(0.14)),
            BorderThickness = new Thickness(on ? 3 : 1),
        });

        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(StoreShadow.Wrap(frame, StoreTheme.Black(0.6), 40, 30, 14, 0));

        var stand = 80 * k; var collar = 34 * k;
        stack.Children.Add(new Polygon
        {
            Points = { new Point(stand * 0.24, 0), new Point(stand * 0.76, 0), new Point(stand, collar), new Point(0, collar) },
            Fill = StoreTheme.Vertical((StoreTheme.Rgb(0x2b, 0x2e, 0x35), 0), (StoreTheme.Rgb(0x1d, 0x1f, 0x24), 1)),
            Width = stand, Height = collar, HorizontalAlignment = HorizontalAlignment.Center,
        });

        stack.Children.Add(new Border
        {
            Width = 150 * k, Height = 6 * k, CornerRadius = new CornerRadius(3 * k), Background = StoreTheme.Brush(StoreTheme.Rgb(0x2b, 0x2e, 0x35)),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        var name = StoreFonts.Label(LibraryParts.ScreenName(s, screen), 14,
            on ? StoreFonts.Bold : StoreFonts.Regular, on ? StoreTheme.Text : LibraryParts.Secondary);
        name.HorizontalAlignment = HorizontalAlignment.Center;
        name.Margin = new Thickness(0, 12, 0, 0);
        stack.Children.Add(name);

        // A transparent but non-null background makes the empty area around the stand respond to
        // pointer input in XAML.
        return new Grid { Background = StoreTheme.Brush(StoreTheme.Black(0)), Children = { stack } };
    }

    /// <summary>Black-glass medium chip pinned top-left of a display.</summary>
    private static Border MediumTag(Content info)
    {
        // Rotation chips show a 1-based position, so Position 0 of Count 5 is formatted as 1 and
        // 5; rotations and stills use the still color, everything else the live color.
        var (text, color) = info.Playlist is { } pl
            ? (L.F("rotation.badge", pl.Position + 1, pl.Count), StoreTheme.Still)
            : info.IsStill ? (L.S("badge.still"), StoreTheme.Still) : (L.S("badge.live"), StoreTheme.Live);
        return Capsule.Round(new Border
        {
            Background = StoreTheme.Material(StoreTheme.Rgba(0x0a, 0x0b, 0x0e, 0.6), 0),
            Padding = new Thickness(8, 4, 8, 4),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Child = StoreFonts.Label(text, 10, StoreFonts.Bold, color, 0.6),
        });
    }

    /// <summary>
    /// Three columns: screen identity on the left, the thumbnail rack stretching in the middle, and
    /// action buttons on the right.
    /// </summary>
    private Microsoft.UI.Xaml.FrameworkElement Panel(UiState s, UiScreen screen)
    {
        var info = Describe(s, screen);
        var grid = new Grid { ColumnSpacing = 22 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var identity = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        identity.Children.Add(StoreFonts.Label(LibraryParts.ScreenName(s, screen), 12,
            StoreFonts.Regular, StoreTheme.Muted));
        var title = StoreFonts.Label(info.Title, 18, StoreFonts.Bold, StoreTheme.Text);
        title.Margin = new Thickness(0, 2, 0, 0);
        title.MaxWidth = 320;
        identity.Children.Add(title);
        var detail = StoreFonts.Label(info.PanelDetail, 12,
            StoreFonts.Regular, info.IsStill ? LibraryParts.StillSoft : StoreTheme.Live);
        detail.Margin = new Thickness(0, 3, 0, 0);
        identity.Children.Add(detail);
        grid.Children.Add(identity);

        // A rotation lists its playlist items that resolve to entries; otherwise all wallpapers
        // are listed, starred ones first, each group kept in its original order.
        var items = info.Playlist?.Playlist.Items
                    .Where(id => EntryInfo.Find(s, id) is not null).ToList()
                    ?? s.Wallpapers.Where(w => w.Starred).Concat(s.Wallpapers.Where(w => !w.Starred))
                        .Select(w => w.Id).ToList();
        var rack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Take(6) runs before the lookup skip below, so fewer than six thumbnails can appear when
        // some ids don't resolve.
        foreach (var id in items.Take(6))
        {
            if (EntryInfo.Find(s, id) is not { } entry) continue;
            // Outlines the thumbnail whose entry is the one currently shown on this screen.
            var on = entry.Id == info.PictureId;
            var art = new Grid { Width = 92, Height = 56, CornerRadius = new CornerRadius(10) };
            art.Children.Add(_art.Picture(entry.Id, 200));
            if (entry.Wallpaper?.Locked == true)
            {
                art.Children.Add(new Grid
                {
                    Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                    Background = StoreTheme.Brush(StoreTheme.Rgba(0x0a, 0x0b, 0x0e, 0.6)),
                    Margin = new Thickness(5), HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Children = { LibraryParts.Centered(StoreIcons.View(StoreIcon.Lock, 12, 2, StoreTheme.Premium)) },
                });
            }
            art.Children.Add(new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(on ? 2 : 0), BorderBrush = StoreTheme.Brush(StoreTheme.Text), IsHitTestVisible = false });
            var device = screen.Device;
            var playlist = info.Playlist;
            // During a rotation the thumbnails do nothing when clicked; otherwise a click picks
            // that wallpaper for this screen's device.
            rack.Children.Add(new PlainButton(art, () => { if (playlist is null) Ctx.Actions.Pick(entry.Id, device); }, entry.Title));
        }
        Grid.SetColumn(rack, 1);
        grid.Children.Add(rack);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        if (info.Playlist is { } rotation)
        {
            actions.Children.Add(LibraryParts.CapsuleButton(L.S("rotation.next"), () => Ctx.Actions.AdvancePlaylist(rotation.Id), false, 38, 13));
            actions.Children.Add(LibraryParts.CapsuleButton(L.S("rotation.stop"), () => Ctx.Actions.StopPlaylist(rotation.Id), false, 38, 13));
            // Screens already showing this rotation; the editor gets null when every screen shows
            // it and the device list when only some do.
            var on = s.Screens.Where(x => x.Shows == rotation.WallpaperId).Select(x => x.Device).ToList();
            actions.Children.Add(LibraryParts.CapsuleButton(L.S("rotation.editAction"), () => StoreRotation.Open(Ctx, rotation.Playlist, rotation.Playlist.Items, on.Count == s.Screens.Count ? null : on), true, 38, 13));
        }
        else
        {
            var single = EntryInfo.Find(s, info.PictureId);
            // Customize appears only for entries that are not user images and whose type is not
            // Image.
            if (single is { UserImage: false } && single.Type != WallpaperType.Image)
                actions.Children.Add(LibraryParts.CapsuleButton(L.S("store.customize"), () => Ctx.Router.Go(StoreRoute.Wallpaper(single.Id)), false, 38, 13));
            // Without a rotation, the more button always leads to the library.
            actions.Children.Add(LibraryParts.CapsuleButton(L.S("store.screens.more"), () => Ctx.Router.Go(StoreRoute.Library), true, 38, 13));
        }
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        // The card is wrapped by Rim.Over with a faint white edge at the same 24 corner radius.
        return Rim.Over(new Border
        {
            Padding = new Thickness(22, 18, 22, 18), CornerRadius = new CornerRadius(24),
            Background = StoreTheme.Brush(StoreTheme.Card), Child = grid,
        }, StoreTheme.White(0.08), 24, 1);
    }
}
