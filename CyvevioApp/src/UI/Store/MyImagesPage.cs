/*
 * Shows the user's own images as a five-column grid of tiles, and the same tiles serve as a
 * multi-select surface. Rotation cards sit above the grid and a floating action bar appears below
 * it. Update is the entry point for each new UiState. It shows either the empty-state promo or the
 * scroller, prunes the selection to ids that still exist, and re-renders rotations, grid and bar.
 * Each renderer builds a string key from the state and rebuilds only when the key changes, while
 * Repaint restyles existing tiles from _selecting and _selection without rebuilding them. A
 * 30-second timer forces the rotation cards to refresh, and a dev hook read once from the command
 * line or the environment can open views or run a scripted click-through that logs state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Cyvevio.App.UI.Store;

/// <summary>"My Images": one image per cell. The same cells are the selection surface.</summary>
internal sealed class MyImagesPage : StorePageBase
{
    /// <summary>
    /// The parts of one cell that Repaint restyles, so selection changes only touch brushes,
    /// opacity and visibility instead of rebuilding the grid.
    /// </summary>
    private sealed record Tile(Grid Picture, Rectangle Stroke, Grid Check, Ellipse CheckFill, Ellipse CheckRing, FrameworkElement Tick);

    private readonly Grid _emptyHost;
    private readonly ScrollViewer _scroll;
    private readonly StackPanel _content;
    private readonly Grid _headerButtons;
    private readonly StackPanel _rotations;
    private readonly Grid _grid;
    private readonly Grid _barHost;
    private bool _selecting;
    /// <summary>
    /// Selected ids in tap order, which matters because the bar previews the first four and
    /// UseFirst picks the first. Toggle keeps the list free of duplicates.
    /// </summary>
    private readonly List<string> _selection = [];
    /// <summary>
    /// Keyed by image id and rebuilt together with the grid children in RenderGrid, so Repaint
    /// always walks the tiles currently shown.
    /// </summary>
    private readonly Dictionary<string, Tile> _tiles = [];
    /// <summary>
    /// Keys of the last render. The rotations key always contains "|", so clearing it to ""
    /// guarantees the next RenderRotations rebuilds.
    /// </summary>
    private string _gridKey = "", _rotationsKey = "", _emptyKey = "";
    /// <summary>
    /// Seq of the last notice shown as a banner. The constructor seeds it from the current state,
    /// so a notice already present when the page opens is not shown again.
    /// </summary>
    private int _lastNotice;
    /// <summary>
    /// Makes the dev hook act at most once per page instance.
    /// </summary>
    private bool _devApplied;
    private DispatcherTimer _clock;

    public MyImagesPage(StoreContext ctx, StoreRoute route) : base(ctx, route)
    {
        _emptyHost = new Grid();

        _scroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden };
        // The bottom margin is 48 here and becomes 120 while selecting; see SetSelecting.
        _content = new StackPanel { Spacing = 18, Margin = new Thickness(StoreTheme.ContentMargin, 122, StoreTheme.ContentMargin, 48) };
        _scroll.Content = _content;
        TrackScroll(_scroll);

        var titleColumn = new StackPanel { Spacing = 6 };
        titleColumn.Children.Add(StoreFonts.Label(L.S("images.title"), 34, StoreFonts.Heavy, StoreTheme.Text, -0.8, 1, TextAlignment.Start));
        titleColumn.Children.Add(ImagesKit.PrivacyLine());

        // Column 1 is auto-sized, so the buttons keep their natural width and the title column
        // takes the rest.
        _headerButtons = new Grid { VerticalAlignment = VerticalAlignment.Bottom };
        Grid.SetColumn(_headerButtons, 1);
        var header = new Grid { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(titleColumn);
        header.Children.Add(_headerButtons);

        _rotations = new StackPanel { Spacing = 18 };

        _grid = new Grid { ColumnSpacing = 14, RowSpacing = 16 };
        // The column count 5 is repeated in RenderGrid's row and column arithmetic and in
        // SizeRows, so all three must change together.
        for (var i = 0; i < 5; i++) _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Row heights follow the grid's width so tiles keep a 16:10 shape as the window resizes.
        _grid.SizeChanged += (_, e) => SizeRows(e.NewSize.Width);

        _content.Children.Add(header);
        _content.Children.Add(_rotations);
        _content.Children.Add(_grid);

        // The mode bar floats over the scroller.
        _barHost = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 26) };

        // Child order sets stacking: the empty host is at the back, then the scroller, and the bar
        // host is on top so the bar floats over the tiles.
        Children.Add(_emptyHost);
        Children.Add(_scroll);
        Children.Add(_barHost);

        BuildHeaderButtons();

        // "3/11 · every 5 min" must count down on its own: the host reports
        // the next change once and a server-driven display never repeats it.
        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _clock.Tick += (_, _) =>
        {
            // Clearing the key makes RenderRotations rebuild even though the state is unchanged,
            // which refreshes the countdown text.
            if (Ctx.State is { } s) { _rotationsKey = ""; RenderRotations(s); }
        };
        _clock.Start();

        // Seeded before the first Update so the notice already in the state is not bannered on
        // construction.
        _lastNotice = ctx.State?.Notice?.Seq ?? 0;
        if (ctx.State is { } state) Update(state);
    }

    /// <summary>
    /// Restarts the timer that Hidden stops.
    /// </summary>
    public override void Shown(StoreRoute route) { base.Shown(route); _clock?.Start(); }

    public override void Hidden()
    {
        _clock?.Stop();
        // Leaving the page drops selection mode, and SetSelecting also clears the selection.
        if (_selecting) SetSelecting(false);
    }

    public override void Update(UiState state)
    {
        // A notice is identified by its Seq, so repeated Updates carrying the same notice produce
        // only one banner.
        if (state.Notice is { } n && n.Seq != _lastNotice)
        {
            _lastNotice = n.Seq;
            Ctx.Banner(n.Text);
        }
        // A null image list is treated the same as an empty one.
        var images = state.Images ?? Array.Empty<UiImage>();
        var empty = images.Count == 0;
        _emptyHost.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        _scroll.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        if (empty)
        {
            // Once the last image is gone there is nothing to select, so selection mode and its
            // bar are dismissed before the empty state is drawn.
            if (_selecting) SetSelecting(false);
            RenderEmpty(state);
        }
        else
        {
            // Drops selected ids that are no longer in the state, for example after a removal, so
            // the bar count and the actions never refer to missing images.
            _selection.RemoveAll(id => images.All(i => i.Id != id));
            RenderRotations(state);
            RenderGrid(state);
            RenderBar();
        }
        // Runs on every Update, but _devApplied limits it to one effect.
        ApplyDevState(state);
    }

    public override void SetThumbnail(string id, string path) { }

    // ---- header buttons ---------------------------------------------------------

    private void BuildHeaderButtons()
    {
        // The header is rebuilt wholesale on each mode switch. Selection mode shows Select all and
        // Done; normal mode shows Add and Select.
        _headerButtons.Children.Clear();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        if (_selecting)
        {
            buttons.Children.Add(ImagesKit.BarButton(L.S("images.selectAll"), () =>
            {
                _selection.Clear();
                // Replaces the selection with every image id from the current state, in state
                // order, then Repaint updates the tiles and the bar.
                _selection.AddRange((Ctx.State?.Images ?? Array.Empty<UiImage>()).Select(i => i.Id));
                Repaint();
            }));
            buttons.Children.Add(ImagesKit.BarButton(L.S("images.done"), () => SetSelecting(false), primary: true));
        }
        else
        {
            buttons.Children.Add(ImagesKit.BarButton(ImagesKit.IconText(StoreIcon.Plus, L.S("images.add"), 13, 2.4), PickImages, name: L.S("images.add")));
            buttons.Children.Add(ImagesKit.BarButton(L.S("images.select"), () => SetSelecting(true), primary: true));
        }
        _headerButtons.Children.Add(buttons);
    }

    private void SetSelecting(bool on)
    {
        // Clears the selection both on entering and on leaving, so each select session starts
        // empty. The dev hook therefore adds its ids after calling this.
        _selecting = on;
        _selection.Clear();
        // The bar floats over the bottom of the scroller, so the larger bottom margin while
        // selecting lets the last row scroll clear of it.
        _content.Margin = new Thickness(StoreTheme.ContentMargin, 122, StoreTheme.ContentMargin, on ? 120 : 48);
        BuildHeaderButtons();
        Repaint();
    }

    private void Toggle(string id)
    {
        // Remove returns false when the id is absent, so a single call toggles. An absent id is
        // appended at the end and a present one is removed.
        if (!_selection.Remove(id)) _selection.Add(id);
        Repaint();
    }

    private void PickImages()
    {
        // The dialog is parented to the app window through its native handle, and the filter
        // offers PNG, JPEG and HEIC/HEIF files.
        var paths = Cyvevio.Platform.Shell.Dialogs.OpenFiles(
            WinRT.Interop.WindowNative.GetWindowHandle(Ctx.Window), L.S("images.add"),
            (L.S("win.images.pick.filter"), "*.png;*.jpg;*.jpeg;*.heic;*.heif"));
        // An empty result, as from a cancelled dialog, imports nothing.
        if (paths.Count > 0) Ctx.Actions.ImportImages(paths);
    }

    // ---- rotations --------------------------------------------------------------

    private void RenderRotations(UiState s)
    {
        // The key covers, for each running playlist, its id, item count, next change time and
        // devices, plus what each screen shows. For example "p1/3/<next>/d1|a,b" stays equal until
        // any of those parts changes.
        var key = string.Join(";", ImagesKit.Running(s).Select(p => $"{p.Id}/{p.Playlist.Items.Count}/{p.NextChange}/{string.Join(",", p.Devices)}")) + "|"
                + string.Join(",", s.Screens.Select(sc => sc.Shows));
        if (key == _rotationsKey) return;
        _rotationsKey = key;
        _rotations.Children.Clear();
        foreach (var card in RotationCards.Make(Ctx, s))
        {
            _rotations.Children.Add(card);
        }
        // The area is hidden entirely when RotationCards produced no cards.
        _rotations.Visibility = _rotations.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- grid -------------------------------------------------------------------

    private void RenderGrid(UiState s)
    {
        var photos = ImagesKit.Photos(s);
        var onScreen = ImagesKit.OnScreen(s);
        // The key is the photo ids in order, the on-screen ids and the screen count. The count
        // matters because tiles only get a per-screen submenu with more than one screen. When the
        // key is unchanged only selection styling needs refreshing.
        var key = string.Join(",", photos.Select(i => i.Id)) + "|"
                + string.Join(",", onScreen) + "|" + s.Screens.Count;
        if (key == _gridKey) { Repaint(); return; }
        _gridKey = key;

        _grid.Children.Clear();
        _grid.RowDefinitions.Clear();
        _tiles.Clear();
        // This is ceiling division: 7 photos give 2 rows, 10 give 2, and 0 give 0.
        var rows = (photos.Count + 4) / 5;
        // When the last row is full (10 photos, or 0), an extra row is added for the drop tile.
        // With 10 photos there are 3 rows and the drop tile sits at row 2 spanning 3 columns.
        var fillsLastRow = photos.Count % 5 == 0;
        var totalRows = rows + (fillsLastRow ? 1 : 0);
        // 146 is only a starting height; SizeRows replaces it once the grid has a width.
        for (var r = 0; r < totalRows; r++) _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(146) });

        for (var i = 0; i < photos.Count; i++)
        {
            var tile = MakeTile(photos[i], s, onScreen.Contains(photos[i].Id));
            // Photo i goes to row i/5 and column i%5, so i = 7 lands at row 1, column 2.
            Grid.SetRow(tile, i / 5);
            Grid.SetColumn(tile, i % 5);
            _grid.Children.Add(tile);
        }

        var drop = DropTile();
        // With 7 photos the else branch puts the drop tile at row 1, column 2, spanning the 3
        // remaining columns. With 0 photos, rows is 0 and this branch puts it at row 0.
        if (fillsLastRow)
        {
            Grid.SetRow(drop, rows);
            Grid.SetColumnSpan(drop, 3);
        }
        else
        {
            Grid.SetRow(drop, rows - 1);
            Grid.SetColumn(drop, photos.Count % 5);
            Grid.SetColumnSpan(drop, 5 - photos.Count % 5);
        }
        _grid.Children.Add(drop);
        // Applies the real height right away when the grid is already laid out; otherwise
        // SizeChanged does it later.
        SizeRows(_grid.ActualWidth);
        Repaint();
    }

    private void SizeRows(double width)
    {
        // Before layout ActualWidth is 0, so rows keep their current height instead of collapsing.
        if (width <= 0) return;
        // The available width minus four 14px gaps, divided by five, gives the tile width, and
        // times 10/16 gives a 16:10 height. A width of 1000 gives (1000 − 56) / 5 = 188.8 wide and
        // 118 high.
        var rowHeight = (width - 14 * 4) / 5 * 10 / 16;
        foreach (var row in _grid.RowDefinitions) row.Height = new GridLength(rowHeight);
    }

    private FrameworkElement MakeTile(StoreEntry e, UiState s, bool onScreen)
    {
        var picture = ImagesKit.Picture(e, 480);
        var clipped = new Grid { CornerRadius = new CornerRadius(16) };
        clipped.Children.Add(picture);
        // The stroke is drawn over the clipped picture. It is not hit-testable, so taps reach the
        // button underneath.
        var stroke = new Rectangle { RadiusX = 16, RadiusY = 16, IsHitTestVisible = false };
        var cell = new Grid();
        cell.Children.Add(clipped);
        cell.Children.Add(stroke);
        var shadowed = StoreShadow.Wrap(cell, StoreTheme.Black(0.3), 13, 12, 16);

        // A top-right badge that Repaint shows only in selection mode. It ignores hits so the
        // whole tile stays one tap target.
        var check = new Grid { Width = 24, Height = 24, Margin = new Thickness(10), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
        var fill = new Ellipse { Fill = StoreTheme.Brush(StoreTheme.Text) };
        var ring = new Ellipse { Fill = StoreTheme.Brush(StoreTheme.Black(0.25)), Stroke = StoreTheme.Brush(StoreTheme.White(0.9)), StrokeThickness = 2 };
        var tick = StoreIcons.View(StoreIcon.Check, 12, 3.5, StoreTheme.Ink);
        tick.HorizontalAlignment = HorizontalAlignment.Center;
        tick.VerticalAlignment = VerticalAlignment.Center;
        // The ring is layered under the fill and tick. Repaint shows the ring when a tile is
        // unselected and the fill with the tick when it is selected.
        check.Children.Add(ring);
        check.Children.Add(fill);
        check.Children.Add(tick);

        var body = new Grid { Tag = onScreen };
        body.Children.Add(shadowed);
        body.Children.Add(check);
        // Registers the tile for Repaint. A repeated id would overwrite the earlier entry.
        _tiles[e.Id] = new Tile(picture, stroke, check, fill, ring, tick);

        var tapArea = new PlainButton(body, () =>
        {
            // A tap toggles selection in selection mode. Otherwise it calls Pick with a null
            // device, whereas the per-screen menu items pass each screen's device.
            if (_selecting) { Toggle(e.Id); return; }
            Ctx.Actions.Pick(e.Id, null);
        }, e.Title) { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };

        var menu = new MenuFlyout();
        var use = new MenuFlyoutItem { Text = L.S("images.action.use") };
        use.Click += (_, _) => Ctx.Actions.Pick(e.Id, null);
        menu.Items.Add(use);
        // The "use on" submenu lists every screen by name and appears only with more than one
        // screen.
        if (s.Screens.Count > 1)
        {
            var onSub = new MenuFlyoutSubItem { Text = L.S("store.useOn") };
            foreach (var scr in s.Screens)
            {
                var item = new MenuFlyoutItem { Text = scr.Name };
                item.Click += (_, _) => Ctx.Actions.Pick(e.Id, scr.Device);
                onSub.Items.Add(item);
            }
            menu.Items.Add(onSub);
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        var remove = new MenuFlyoutItem { Text = L.S("images.action.remove") };
        // Menu removal goes through the same confirmation as the bar, with a single-id list.
        remove.Click += (_, _) => ConfirmRemove(new[] { e.Id });
        menu.Items.Add(remove);
        tapArea.ContextFlyout = menu;
        return tapArea;
    }

    private void Repaint()
    {
        // Without state, no tile counts as on screen, so no tile gets a highlighted border outside
        // selection mode.
        var onScreen = Ctx.State is { } s ? ImagesKit.OnScreen(s) : new HashSet<string>();
        foreach (var (id, tile) in _tiles)
        {
            var isSelected = _selection.Contains(id);
            // In selection mode the border marks selected tiles. Otherwise it marks tiles
            // currently on a screen, so on-screen borders disappear while selecting.
            var border = (_selecting && isSelected) || (!_selecting && onScreen.Contains(id));
            tile.Stroke.Stroke = StoreTheme.Brush(border ? StoreTheme.Text : StoreTheme.White(0.07));
            tile.Stroke.StrokeThickness = border ? 3 : 1;
            // Unselected tiles are dimmed to 0.45 only while selecting.
            tile.Picture.Opacity = _selecting && !isSelected ? 0.45 : 1;
            tile.Check.Visibility = _selecting ? Visibility.Visible : Visibility.Collapsed;
            tile.CheckFill.Visibility = tile.Tick.Visibility = isSelected ? Visibility.Visible : Visibility.Collapsed;
            tile.CheckRing.Visibility = isSelected ? Visibility.Collapsed : Visibility.Visible;
        }
        // The bar depends on the selection count, so it is rebuilt on every repaint.
        RenderBar();
    }

    private FrameworkElement DropTile()
    {
        // A transparent background, unlike a null one, makes the whole tile area hit-testable, not
        // just the dashed outline and the label.
        var body = new Grid { Background = StoreTheme.Brush(Microsoft.UI.Colors.Transparent) };
        body.Children.Add(ImagesKit.Dashed(16, 1.5, 6, 5, StoreTheme.White(0.2)));
        var label = ImagesKit.IconText(StoreIcon.Upload, L.S("images.dropMore") + " · " + L.S("images.formats"), 18, 1.8, 13, color: StoreTheme.Muted);
        label.Spacing = 10;
        label.HorizontalAlignment = HorizontalAlignment.Center;
        body.Children.Add(label);
        return new PlainButton(body, PickImages, L.S("images.dropMore")) { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
    }

    // ---- selection mode bar -----------------------------------------------------

    private void RenderBar()
    {
        _barHost.Children.Clear();
        // The bar exists only in selection mode with at least one id selected; otherwise the host
        // is simply left empty.
        if (!_selecting || _selection.Count == 0 || Ctx.State is not { } s) return;

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };

        // Negative spacing overlaps the thumbnails into a fanned stack.
        var preview = new StackPanel { Orientation = Orientation.Horizontal, Spacing = -16, Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        // Previews at most the first four selected ids and skips any that Find cannot resolve.
        foreach (var id in _selection.Take(4))
        {
            if (ImagesKit.Find(s, Ctx, id) is not { } asset) continue;
            var pic = ImagesKit.Clipped(ImagesKit.Picture(asset, 80), 7, StoreTheme.Rgb(30, 32, 38), 2);
            pic.Width = 40; pic.Height = 26;
            preview.Children.Add(pic);
        }
        row.Children.Add(preview);

        var count = StoreFonts.Label(_selection.Count == 1 ? L.S("images.count.one") : L.F("images.count.many", _selection.Count), 14, StoreFonts.Bold, StoreTheme.Text, 0, 1, TextAlignment.Start);
        count.Margin = new Thickness(6, 0, 6, 0);
        count.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(count);

        // A multi-selection offers rotate, spread (only with more than one screen) and use-first.
        // A single selection offers only use, as the primary action.
        if (_selection.Count > 1)
        {
            row.Children.Add(ImagesKit.BarButton(ImagesKit.IconText(StoreIcon.Rotate, L.S("images.action.rotate"), 15, 2.2, 13, true, StoreTheme.Ink),
                OpenRotation, primary: true, name: L.S("images.action.rotate")));
            if (s.Screens.Count > 1)
            {
                row.Children.Add(ImagesKit.BarButton(L.S("images.action.spread"), () =>
                {
                    // Passes an array snapshot because SetSelecting clears the list right after.
                    Ctx.Actions.SpreadAcrossScreens(_selection.ToArray());
                    SetSelecting(false);
                }));
            }
            row.Children.Add(ImagesKit.BarButton(L.S("images.action.useFirst"), UseFirst));
        }
        else
        {
            row.Children.Add(ImagesKit.BarButton(L.S("images.action.use"), UseFirst, primary: true));
        }

        var trash = new Grid { Width = 40, Height = 40 };
        trash.Children.Add(new Ellipse { Fill = StoreTheme.Brush(StoreTheme.White(0.09)) });
        var trashGlyph = StoreIcons.View(StoreIcon.Trash, 16, 1.9, StoreTheme.Rgb(255, 138, 138));
        trashGlyph.HorizontalAlignment = HorizontalAlignment.Center;
        trashGlyph.VerticalAlignment = VerticalAlignment.Center;
        trash.Children.Add(trashGlyph);
        // The snapshot is taken at click time, so the confirm callback acts on the ids that were
        // selected when the trash button was pressed.
        row.Children.Add(new PlainButton(trash, () => ConfirmRemove(_selection.ToArray()), L.S("images.action.remove")));

        var bar = new Grid { CornerRadius = new CornerRadius(30), Background = StoreTheme.Material(StoreTheme.Rgba(30, 32, 38, 0.72)), Padding = new Thickness(10) };
        bar.Children.Add(row);
        var ringed = Rim.Over(bar, StoreTheme.White(0.14), 30);
        _barHost.Children.Add(StoreShadow.Wrap(ringed, StoreTheme.Black(0.5), 30, 24, 30));
    }

    private void OpenRotation()
    {
        // The playlist draft takes the selected ids in tap order.
        var draft = new RotationDraft(new Cyvevio.Core.Stills.Playlist { Items = _selection.ToArray() }, null);
        // The callback leaves selection mode only if the page is still in it when RotationSheet
        // invokes the callback.
        RotationSheet.Show(Ctx, draft, () => { if (_selecting) SetSelecting(false); });
    }

    private void UseFirst()
    {
        // Picks the first selected id if there is one. Selection mode ends either way.
        if (_selection.FirstOrDefault() is { } first) Ctx.Actions.Pick(first);
        SetSelecting(false);
    }

    private void ConfirmRemove(IReadOnlyList<string> ids)
    {
        // An empty list shows no dialog.
        if (ids.Count == 0) return;
        // The singular title is used for exactly one id and the plural title otherwise.
        ImagesKit.Confirm(XamlRoot, L.S(ids.Count == 1 ? "images.remove.title.one" : "images.remove.title"), L.S("images.remove.body"), L.S("images.action.remove"),
            () =>
            {
                // Removal and leaving selection mode happen only in the confirm callback, so
                // cancelling keeps the selection.
                Ctx.Actions.RemoveImages(ids);
                if (_selecting) SetSelecting(false);
            });
    }

    // ---- empty state ------------------------------------------------------------

    private void RenderEmpty(UiState s)
    {
        // Prefers catalog images with thumbnails. With fewer than three, it falls back to any
        // catalog entry with a thumbnail. At most three are taken.
        var photos = s.Catalog.Items.Where(i => i.Type == Cyvevio.Core.Package.WallpaperType.Image && i.ThumbUrl is not null).ToList();
        var picks = (photos.Count >= 3 ? photos : s.Catalog.Items.Where(i => i.ThumbUrl is not null).ToList()).Take(3).ToList();
        var key = string.Join(",", picks.Select(i => i.Id));
        // The key is "" when no picks exist, so the child count check makes sure the first render
        // still builds the view.
        if (key == _emptyKey && _emptyHost.Children.Count > 0) return;
        _emptyKey = key;
        _emptyHost.Children.Clear();

        // Each floating tile carries its own corners and opacity.
        var floats = new (double X, double Y, double W, double H, double Deg, double Opacity)[]
        {
            (760, 120, 380, 238, 6, 0.7), (700, 170, 400, 250, -3, 0.9), (640, 240, 440, 275, 0, 1),
        };
        // The three float entries are drawn back to front. The last one is drawn on top, and it is
        // the largest, fully opaque and unrotated.
        var stack = new Canvas { IsHitTestVisible = false };
        for (var i = 0; i < 3; i++)
        {
            var (x, y, w, h, deg, opacity) = floats[i];
            Grid art;
            // Slots without a catalog pick get a diagonal gradient from Spectrum[i + 2] to
            // Spectrum[(i + 3) % length]; i = 0 uses colours 2 and 3. The first index is not
            // wrapped, so Spectrum needs at least five colours.
            if (i < picks.Count)
            {
                art = new Grid();
                // Decodes at 880 logical pixels, twice the widest floating tile's 440.
                art.Children.Add(new Image { Stretch = Stretch.UniformToFill, Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(picks[i].ThumbUrl!)) { DecodePixelWidth = 880, DecodePixelType = Microsoft.UI.Xaml.Media.Imaging.DecodePixelType.Logical } });
            }
            else
            {
                art = new Grid { Background = new LinearGradientBrush { StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(1, 1),
                    GradientStops = { new GradientStop { Color = StoreTheme.Spectrum[i + 2], Offset = 0 }, new GradientStop { Color = StoreTheme.Spectrum[(i + 3) % StoreTheme.Spectrum.Length], Offset = 1 } } } };
            }
            var clipped = ImagesKit.Clipped(art, 18, StoreTheme.White(0.1));
            clipped.Width = w; clipped.Height = h;
            var shadowed = StoreShadow.Wrap(clipped, StoreTheme.Black(0.55), 35, 30, 18);
            shadowed.Width = w; shadowed.Height = h;
            shadowed.Opacity = opacity;
            // Rotates about the tile's centre, so the Canvas position stays the tile's unrotated
            // top-left corner.
            shadowed.RenderTransform = new RotateTransform { Angle = deg, CenterX = w / 2, CenterY = h / 2 };
            Canvas.SetLeft(shadowed, x);
            Canvas.SetTop(shadowed, y);
            stack.Children.Add(shadowed);
        }
        _emptyHost.Children.Add(stack);

        var copy = new StackPanel { Width = 500, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Spacing = 18, Margin = new Thickness(72, 192, 0, 0) };
        var chipText = StoreFonts.Label(L.S("images.empty.eyebrow"), 11, StoreFonts.Bold, StoreTheme.Still, 1, 1, TextAlignment.Start);
        var chip = new Border { Background = StoreTheme.Brush(StoreTheme.WithAlpha(StoreTheme.Still, 0.14)), Padding = new Thickness(10, 5, 10, 5), HorizontalAlignment = HorizontalAlignment.Left, Child = chipText };
        copy.Children.Add(Capsule.Round(chip));
        var title = StoreFonts.Label(L.S("images.empty.title.lines"), 56, StoreFonts.Heavy, StoreTheme.Text, -1.6, 3, TextAlignment.Start);
        title.LineHeight = StoreFonts.LineHeight(56) - 6;
        copy.Children.Add(title);
        var body = StoreFonts.Label(L.S("images.empty.body"), 16, StoreFonts.Regular, StoreTheme.Rgb(195, 199, 207), 0, 4, TextAlignment.Start);
        body.LineHeight = StoreFonts.LineHeight(16) + 4.8;
        copy.Children.Add(body);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, Margin = new Thickness(0, 6, 0, 0) };
        row.Children.Add(StoreButtons.Primary(L.S("images.empty.pick"), PickImages, height: 50));
        var hint = StoreFonts.Label(L.S("images.empty.drop") + "\n" + L.S("images.formats"), 13, StoreFonts.Regular, StoreTheme.Muted, 0, 2, TextAlignment.Start);
        hint.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(hint);
        copy.Children.Add(row);
        _emptyHost.Children.Add(copy);

        var trust = new Grid { ColumnSpacing = 16, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(72, 0, 72, 54) };
        // Each key gets ".title" and ".body" appended to form the two strings of its card.
        var trustItems = new[]
        {
            (StoreIcon.Lock, "images.promise.local"), (StoreIcon.CloudOff, "images.promise.noUpload"), (StoreIcon.Copy, "images.promise.original"),
        };
        for (var i = 0; i < trustItems.Length; i++)
        {
            // One star column per item, so the three cards share the width equally.
            trust.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var column = new StackPanel();
            var icon = StoreIcons.View(trustItems[i].Item1, 22, 1.9, StoreTheme.Still);
            icon.HorizontalAlignment = HorizontalAlignment.Left;
            column.Children.Add(icon);
            var t = StoreFonts.Label(L.S(trustItems[i].Item2 + ".title"), 15, StoreFonts.Bold, StoreTheme.Text, 0, 1, TextAlignment.Start);
            t.Margin = new Thickness(0, 12, 0, 4);
            column.Children.Add(t);
            var txt = StoreFonts.Label(L.S(trustItems[i].Item2 + ".body"), 13, StoreFonts.Regular, StoreTheme.Rgb(174, 179, 188), 0, 3, TextAlignment.Start);
            txt.LineHeight = StoreFonts.LineHeight(13) + 2.85;
            column.Children.Add(txt);
            var card = Rim.Over(new Border { Padding = new Thickness(20), CornerRadius = new CornerRadius(20), Background = StoreTheme.Brush(StoreTheme.Card), Child = column }, StoreTheme.White(0.06), 20);
            card.VerticalAlignment = VerticalAlignment.Stretch;
            Grid.SetColumn(card, i);
            trust.Children.Add(card);
        }
        _emptyHost.Children.Add(trust);
    }

    // ---- dev hooks --------------------------------------------------------------

    private static string? DevState =>
        Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--ui-images=", StringComparison.Ordinal)) is { } arg
            ? arg["--ui-images=".Length..]
            : Environment.GetEnvironmentVariable("CYVEVIO_UI_IMAGES");

    private void ApplyDevState(UiState s)
    {
        if (_devApplied) return;
        var dev = DevState;
        // With no dev value, or no images yet, this returns without setting the flag, so a later
        // Update that brings images can still apply the hook.
        if (dev is null || (s.Images ?? Array.Empty<UiImage>()).Count == 0) return;
        // Applied after the layout settles: the modes open overlays over the window.
        _devApplied = true;
        var ids = s.Images!.Select(i => i.Id).ToList();
        DispatcherQueue.TryEnqueue(() =>
        {
            switch (dev)
            {
                case "selection":
                    // SetSelecting clears the selection, so the first three ids are added after it
                    // and then painted.
                    SetSelecting(true);
                    _selection.AddRange(ids.Take(3));
                    Repaint();
                    break;
                case "rotation":
                    RotationSheet.Show(Ctx, new RotationDraft(new Cyvevio.Core.Stills.Playlist { Items = ids.Take(4).ToList() }, null));
                    break;
                case "schedule":
                    ScheduleEditor.ShowDemo(Ctx);
                    break;
                case "drive":
                    Drive();
                    break;
                case "picker":
                    // Opens the rotation sheet first, then the picker over it, preselecting up to
                    // four ids.
                    RotationSheet.Show(Ctx, new RotationDraft(new Cyvevio.Core.Stills.Playlist { Items = ids.Take(4).ToList() }, null));
                    WallpaperPicker.Show(Ctx, L.S("rotation.add"), WallpaperPicker.RotationSections(s, Ctx), true,
                        ids.Take(4).ToList(), e => !s.Premium.IsPremium && (!e.IsStill || e.Locked), _ => { });
                    break;
            }
        });
    }

    /// <summary>
    /// An async void entry point: catching everything turns a failed run into a log line instead of
    /// an exception on the dispatcher.
    /// </summary>
    private async void Drive()
    {
        try
        { await DriveAsync(); Ctx.Log("drive: done"); }
        catch (Exception e) { Ctx.Log($"drive: failed {e}"); }
    }

    /// <summary>
    /// A scripted walk through the UI by automation name. Each step relies on the previous one
    /// having finished, and the fixed delays give the UI time to settle. Each Press logs the step
    /// together with a state summary through Report.
    /// </summary>
    private async Task DriveAsync()
    {
        // Titles are captured up front and pressed later by name to select the first three tiles.
        var names = (Ctx.State?.Images ?? Array.Empty<UiImage>()).Select(i => i.Title).ToList();
        await Task.Delay(1500);
        Report("start");

        Ctx.Actions.Pick("builtin.elec-pcb");
        await Task.Delay(1500);
        Report($"picked builtin.elec-pcb; installed: {string.Join(",", Ctx.State?.Wallpapers.Select(w => $"{w.Id}:{w.Type}") ?? [])}");
        await Press(L.S("images.select"));
        foreach (var n in names.Take(3)) await Press(n, 300);
        Report($"selection: {string.Join(",", _selection)}");

        await Press(L.S("images.action.rotate"), 1200);
        Report($"sheet open: {Overlays().OfType<RotationSheet>().Any()}");

        await Press(ImagesKit.IntervalLabel(15), 400);
        await Press(L.S("rotation.order.shuffle"), 400);
        await Press(L.S("rotation.start"), 1500);
        Report($"after start, selecting {_selecting}, sheet open: {Overlays().OfType<RotationSheet>().Any()}");

        await Press(L.S("rotation.next"), 1500);
        await Press(L.S("rotation.next"), 1500);

        await Press(L.S("rotation.editAction"), 1200);
        await Press(L.S("rotation.add"), 1200);
        Report($"picker open: {Overlays().OfType<WallpaperPicker>().Any()}");
        // Adds the first installed wallpaper that is not an image, if any, to exercise saving with
        // a live item.
        if (Ctx.State?.Wallpapers.FirstOrDefault(w => w.Type != Cyvevio.Core.Package.WallpaperType.Image) is { } added) await Press(added.Title, 500);
        await Press(L.S("picker.done"), 1000);
        await Press(L.S("rotation.save"), 2000);
        Report("after save with a live item");

        // Returns to the Images route if an earlier step navigated away, so the stop button can be
        // found here.
        if (Ctx.Router.Route != StoreRoute.Images)
        {
            Ctx.Router.Go(StoreRoute.Images);
            await Task.Delay(1500);
        }
        await Press(L.S("rotation.stop"), 1500);

        ScheduleEditor.ShowDemo(Ctx);
        await Task.Delay(1200);
        await Press(L.S("settings.schedule.addTime"), 1200);
        await Press(L.S("settings.schedule.addTime"), 1200);
        Report($"schedule: {string.Join(", ", Ctx.State?.Schedule.Select(e => $"{e.Hour:00}:{e.Minute:00}->{e.WallpaperId}") ?? [])}");
        await Press("+15 min", 1200);
        Report($"schedule after +15: {string.Join(", ", Ctx.State?.Schedule.Select(e => $"{e.Hour:00}:{e.Minute:00}->{e.WallpaperId}") ?? [])}");
        await Press("switch", 1000);

        Report("favorites-only toggled");
        await Press(ImagesKit.IntervalLabel(30), 1000);
        Report($"rotation minutes {Ctx.State?.RotationMinutes}");
    }

    private void Report(string what)
    {
        var keys = Ctx.State?.Playlists ?? Array.Empty<UiPlaylist>();
        // p.Id[..8] requires every playlist id to be at least eight characters long.
        var playlists = string.Join(" ", keys.Select(p => $"{p.Id[..8]}[{p.Playlist.Items.Count} items, {p.Playlist.Minutes} min, pos {p.Position}]"));
        Ctx.Log($"drive: {what} | route {Ctx.Router.Route} | playlists: {(playlists.Length == 0 ? "none" : playlists)} | screens: {string.Join(",", Ctx.State?.Screens.Select(x => x.Shows) ?? [])} | schedule {Ctx.State?.Schedule.Count} | ★only {Ctx.State?.RotationFavoritesOnly}");
    }

    /// <summary>
    /// Yields every element of the visual tree under the window content, not only overlays; callers
    /// filter by type.
    /// </summary>
    private IEnumerable<UIElement> Overlays() => All(XamlRoot.Content).OfType<UIElement>();

    private bool Click(string name)
    {
        // Takes the last enabled, laid-out Button whose automation name matches. In depth-first
        // order, later matches tend to be elements added later, such as overlays.
        var button = All(XamlRoot.Content)
            .OfType<Microsoft.UI.Xaml.Controls.Button>()
            .LastOrDefault(x => AutomationProperties.GetName(x) == name && x.IsEnabled && x.ActualWidth > 0);
        if (button is null) return false;
        (Microsoft.UI.Xaml.Automation.Peers.FrameworkElementAutomationPeer.CreatePeerForElement(button)
            as Microsoft.UI.Xaml.Automation.Peers.ButtonAutomationPeer)?.Invoke();
        return true;
    }

    private async Task Press(string name, int wait = 900)
    {
        // A missing button does not stop the script. The step is logged as MISSING and the wait
        // still happens.
        var ok = Click(name);
        await Task.Delay(wait);
        Report((ok ? "clicked" : "MISSING") + " '" + name + "'");
    }

    private static IEnumerable<DependencyObject> All(DependencyObject? root)
    {
        // A pre-order depth-first walk that yields lazily, so a caller that stops early does not
        // visit the rest of the tree.
        if (root is null) yield break;
        yield return root;
        var n = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < n; i++)
            foreach (var child in All(VisualTreeHelper.GetChild(root, i)))
                yield return child;
    }
}
