/*
 * Builds the catalog browsing page: a header with a search box and refresh button, rows of kind,
 * free-only, sort and category chips, a four-column card grid and an empty-state line, all in one
 * vertical scroll viewer over faded header art. Filter state lives in the fields _kind, _category,
 * _freeOnly, _order and _term. Each chip click or search edit changes a field, rebuilds the
 * affected chips, calls Render and then Remember to store the state in Ctx.Router.ExploreMemory.
 * Update runs on new UiState and skips all work when its key matches the last one; Render keeps
 * its own key, so the grid is rebuilt only when the mode, the visible ids or the state key change.
 * The constructor copies a saved memory into the fields, and Shown scrolls to the saved offset
 * after layout.
 */
#nullable enable
using Windows.UI.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Cyvevio.Core.Catalog;

namespace Cyvevio.App.UI.Store;

/// <summary>
/// Explore — the whole catalog with search, filters and a category rail.
/// </summary>
internal sealed class ExplorePage : StorePageBase
{
    /// <summary>
    /// Filter values used by Filtered: Live keeps items that are not IsStill, Still keeps IsStill
    /// items, Music keeps the Music and AudioReactor categories, All keeps everything.
    /// </summary>
    internal enum Kind { All, Live, Still, Music }

    private readonly ScrollViewer _scroll;
    private readonly Grid _headerArt;
    /// <summary>
    /// Resized by ClipArt to the art grid's size, so the image scaled by 1.1 does not draw outside
    /// the 300-pixel band.
    /// </summary>
    private readonly RectangleGeometry _artClip;

    private readonly Grid _header;

    private readonly TextBox _search;
    private readonly Grid _refreshIcon;
    private readonly RotateTransform _spin;
    private readonly PlainButton _refresh;
    private readonly StackPanel _kindRow;
    private readonly Grid _typeChips;
    private readonly StackPanel _orderRow;
    private readonly StackPanel _categoryChips;
    private readonly Grid _categoryRow;
    private readonly Grid _grid;
    private readonly TextBlock _empty;

    /// <summary>
    /// Current filters; they start as All, no category, every price and Newest unless the
    /// constructor copies a saved ExploreMemory over them.
    /// </summary>
    private Kind _kind = Kind.All;
    private CatalogCategory? _category;
    private bool _freeOnly;
    private CatalogSort _order = CatalogSort.Newest;

    private string _term = "";
    /// <summary>
    /// Offset still waiting to be restored; while it is set, Remember does nothing, so scroll
    /// events raised before the restore (at offset 0) cannot overwrite the saved position. Shown's
    /// queued callback clears it after ChangeView.
    /// </summary>
    private double? _restoreOffset;

    /// <summary>
    /// Last key accepted by Update; _gridKey is the last key accepted by Render and _artId the id
    /// behind the header art. Emptying all three, as the zoom handler does, forces the next Update
    /// to rebuild art, chips and grid.
    /// </summary>
    private string _stateKey = "";
    private string _gridKey = "";
    private string _artId = "";
    /// <summary>
    /// Running spin storyboard of the refresh icon, or null while idle, so SetSpinning starts at
    /// most one.
    /// </summary>
    private Storyboard? _spinning;

    // Leaving Explore records scroll, search, and filters so a return lands on the same spot.
    private void Remember()
    {
        if (_restoreOffset is not null)
        {
            return;
        }

        // A fresh record is stored on each call, and every ViewChanged event calls this, so the
        // memory follows the scroll position continuously.
        Ctx.Router.ExploreMemory = new ExploreMemory(
            _scroll.VerticalOffset, _term, _kind, _category, _freeOnly, _order);
    }

    public ExplorePage(StoreContext ctx, StoreRoute route) : base(ctx, route)
    {
        _scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // Not hit-testable, so taps go through the art to the content drawn over it.
        _headerArt = new Grid { Height = 300, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
        _artClip = new RectangleGeometry();

        _search = new TextBox();
        _refreshIcon = new Grid { Width = 44, Height = 44, RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5) };
        _spin = new RotateTransform();

        _kindRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        _typeChips = new Grid();
        _orderRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        _categoryChips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        _grid = new Grid { ColumnSpacing = 16, RowSpacing = 16, Margin = new Thickness(0, 14, 0, 0) };
        _empty = StoreFonts.Label(string.Empty, 13, StoreFonts.Regular, StoreTheme.Muted);

        _term = "";
        _stateKey = "";
        _gridKey = "";
        _artId = "";

        _header = new Grid { ColumnSpacing = 20, Margin = new Thickness(0, 0, 0, 6) };

        _headerArt.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
        _headerArt.Clip = _artClip;

        // The 122-pixel top padding lets the heading sit over the lower part of the 300-pixel
        // header art.
        var content = new StackPanel { Spacing = 12, Padding = new Thickness(StoreTheme.ContentMargin, 122, StoreTheme.ContentMargin, 48) };
        content.Children.Add(Header());

        // Kind chips go in the left auto column, the star column pushes the free-only toggle to
        // column 2 at the right edge.
        _typeChips.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        _typeChips.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        _typeChips.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        _typeChips.Children.Add(_kindRow);
        content.Children.Add(Row(L.S("store.explore.type"), _typeChips));
        content.Children.Add(Row(L.S("store.explore.sort"), _orderRow));

        // Categories can outnumber the width, so the chip row scrolls sideways with a hidden bar.
        var categoryScroll = new ScrollViewer
        {
            Content = _categoryChips,
            Height = 32,
            HorizontalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        _categoryRow = Row(L.S("store.explore.category"), categoryScroll);
        content.Children.Add(_categoryRow);

        // Four equal star columns; Render places card i at column i % 4.
        for (var c = 0; c < 4; c++)
        {
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        content.Children.Add(_grid);
        _empty.Margin = new Thickness(0, 80, 0, 80);
        _empty.HorizontalAlignment = HorizontalAlignment.Stretch;
        _empty.Visibility = Visibility.Collapsed;
        content.Children.Add(_empty);

        // Both children share one grid cell, so the content draws over the art and both scroll
        // together.
        _scroll.Content = new Grid { Children = { _headerArt, content } };
        Children.Add(_scroll);

        // A zoom change into another quality band rebuilds the art and the cards.
        var bucket = CatalogStore.ZoomBucket;
        // The handler is removed when the window closes, so it does not outlive the window.
        StoreWindow.ZoomChanged += Changed;
        ctx.Window.Closed += (_, _) => StoreWindow.ZoomChanged -= Changed;

        _scroll.ViewChanged += (_, _) =>
        {
            // The navigation bar turns solid once the page has scrolled more than 24 pixels.
            Ctx.Router.BarSolid = _scroll.VerticalOffset > 24;
            Remember();
        };

        // Coming back from a record, or from a search typed in the header.
        if (ctx.Router.ExploreMemory is { } memory)
        {
            _restoreOffset = memory.Offset;
            // _term is set before the text box, so when its TextChanged handler runs it finds no
            // change and skips a Render and Remember.
            _term = memory.Term;
            _kind = memory.Kind;
            _category = memory.Category;
            _freeOnly = memory.FreeOnly;
            _order = memory.Order;
            _search.Text = memory.Term;
        }

        _refresh = RefreshButton();
        // Chips are built after the restore so the selected chip matches the restored kind,
        // free-only flag and sort.
        BuildKindChips();
        BuildOrderChips();
        // Ends the constructor before the local function below.
        return;

        void Changed()
        {
            if (CatalogStore.ZoomBucket == bucket)
            {
                return;   // the window moved within one quality band — nothing to rebuild
            }

            bucket = CatalogStore.ZoomBucket;
            // The rebuild is queued on the page's dispatcher; the three keys are cleared so Update
            // cannot skip it.
            DispatcherQueue.TryEnqueue(() =>
            {
                _stateKey = _gridKey = _artId = "";   // new bucket → new art and cards
                if (Ctx.State is { } s)
                {
                    Update(s);
                }
            });
        }
    }

    /// <summary>
    /// Builds a key from each item's id, install state, local id, premium flag and free-until
    /// value, plus premium status, the installing value, each screen's Shows and the two load
    /// flags. For items a and b it reads "a:…|b:…#False#…#…#False#True"; any changed part rebuilds
    /// art, chips and grid, an identical key returns early.
    /// </summary>
    public override void Update(UiState s)
    {
        CatalogStore.Observe(Ctx, s, DispatcherQueue);
        var catalog = s.Catalog;
        SetSpinning(catalog.Loading);
        _refresh.IsEnabled = !catalog.Loading;

        var key = string.Join("|", catalog.Items.Select(i => $"{i.Id}:{i.Installed}:{i.LocalId}:{i.Premium}:{i.FreeUntil}"))
            + $"#{s.Premium.IsPremium}#{catalog.Installing}#{string.Join(",", s.Screens.Select(x => x.Shows))}#{catalog.Loading}#{catalog.Loaded}";
        if (key == _stateKey)
        {
            return;
        }

        _stateKey = key;
        // Category chips are rebuilt before Render because they may clear a selected category that
        // no item has any more, and Render must filter with that cleared value.
        BuildHeaderArt(catalog.Items);
        BuildCategoryChips(catalog.Items);
        Render();
    }

    /// <summary>
    /// Each showing asks for the catalog if needed and syncs the bar with the current scroll
    /// offset.
    /// </summary>
    public override void Shown(StoreRoute route)
    {
        base.Shown(route);
        Ctx.Actions.LoadCatalogIfNeeded();
        Ctx.Router.BarSolid = _scroll.VerticalOffset > 24;

        if (_restoreOffset is { } offset)
        {
            // Queued at low priority so the cards are laid out first; UpdateLayout then measures
            // the content so the saved offset fits within the scrollable height.
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                _scroll.UpdateLayout();
                _scroll.ChangeView(null, offset, null, disableAnimation: true);
                _restoreOffset = null;
            });
        }

        // A pending search is consumed once; setting the text fires TextChanged, which filters the
        // grid and stores the term, and focus follows after layout.
        if (Ctx.Router.PendingSearch is { } term)
        {
            Ctx.Router.PendingSearch = null;
            _search.Text = term;
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => _search.Focus(FocusState.Programmatic));
        }
    }

    private FrameworkElement Header()
    {
        // Heading fills the star column, the search field takes column 1 and RefreshButton later
        // adds itself to column 2.
        _header.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        _header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        _header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        var heading = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Bottom };
        heading.Children.Add(StoreFonts.Label(L.S("store.nav.explore"), 40, StoreFonts.Heavy, StoreTheme.Text, -1, 1, TextAlignment.Left));
        heading.Children.Add(StoreFonts.Label(L.S("store.explore.subtitle"), 14, StoreFonts.Regular, StoreTheme.Rgb(207, 211, 218), 0, 1, TextAlignment.Left));
        _header.Children.Add(heading);

        var field = SearchField();
        Grid.SetColumn(field, 1);
        _header.Children.Add(field);
        return _header;
    }

    private FrameworkElement SearchField()
    {
        var dim = StoreTheme.Rgb(174, 179, 188);
        StoreFonts.Style(_search, 14, StoreFonts.Regular);
        _search.PlaceholderText = L.S("store.explore.searchPrompt");
        _search.BorderThickness = new Thickness(0);
        _search.Padding = new Thickness(0);
        _search.MinHeight = 0;
        _search.VerticalAlignment = VerticalAlignment.Center;
        _search.Foreground = StoreTheme.Brush(StoreTheme.Text);
        var transparent = StoreTheme.Brush(Microsoft.UI.Colors.Transparent);
        // These theme resources are replaced so the text box shows no background or border in any
        // state; the capsule around it supplies both.
        foreach (var key in new[]
        {
            "TextControlBackground", "TextControlBackgroundPointerOver", "TextControlBackgroundFocused",
            "TextControlBackgroundDisabled", "TextControlBorderBrush", "TextControlBorderBrushPointerOver",
            "TextControlBorderBrushFocused", "TextControlBorderBrushDisabled",
        })
        {
            _search.Resources[key] = transparent;
        }

        foreach (var key in new[] { "TextControlForeground", "TextControlForegroundPointerOver", "TextControlForegroundFocused" })
        {
            _search.Resources[key] = StoreTheme.Brush(StoreTheme.Text);
        }
        foreach (var key in new[] { "TextControlPlaceholderForeground", "TextControlPlaceholderForegroundPointerOver", "TextControlPlaceholderForegroundFocused" })
        {
            _search.Resources[key] = StoreTheme.Brush(dim);
        }
        _search.Resources["TextControlButtonForeground"] = StoreTheme.Brush(dim);
        _search.Resources["TextControlButtonForegroundPointerOver"] = StoreTheme.Brush(StoreTheme.Text);
        _search.TextChanged += (_, _) =>
        {
            // The trimmed text is compared with _term, so typing "rain " after "rain" does not
            // filter again.
            var term = _search.Text.Trim();
            if (term == _term)
            {
                return;
            }

            _term = term;
            Render();
            Remember();
        };

        var row = new Grid { ColumnSpacing = 10, Padding = new Thickness(16, 0, 16, 0) };
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        var mark = StoreIcons.View(StoreIcon.Search, 16, 2, dim);
        mark.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(mark);
        Grid.SetColumn(_search, 1);
        row.Children.Add(_search);
        var field = Capsule.Round(new Border
        {
            Width = 352,
            Height = 44,
            Background = StoreTheme.Material(StoreTheme.Rgba(28, 30, 36, 0.6), 0),
            Child = row,
        });
        var framed = Rim.Over(field, StoreTheme.White(0.12), 22, 1);
        framed.VerticalAlignment = VerticalAlignment.Bottom;
        // Tapping anywhere on the capsule, not only on the text, focuses the box.
        field.Tapped += (_, _) => _search.Focus(FocusState.Pointer);
        return framed;
    }

    /// <summary>
    /// Layers a material disk, a 1-pixel rim and the rotate icon, whose rotation is _spin; the
    /// button places itself in column 2 of _header, so Header must have run first.
    /// </summary>
    private PlainButton RefreshButton()
    {
        _refreshIcon.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Fill = StoreTheme.Material(StoreTheme.Rgba(28, 30, 36, 0.6), 0),
        });
        _refreshIcon.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Stroke = StoreTheme.Brush(StoreTheme.White(0.12)),
            StrokeThickness = 1,
        });
        var mark = StoreIcons.View(StoreIcon.Rotate, 17, 2.2);
        mark.HorizontalAlignment = HorizontalAlignment.Center;
        mark.VerticalAlignment = VerticalAlignment.Center;
        mark.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
        mark.RenderTransform = _spin;
        _refreshIcon.Children.Add(mark);

        var button = new PlainButton(_refreshIcon, () => Ctx.Actions.RefreshCatalogNow(), L.S("store.explore.refresh"))
        {
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        Grid.SetColumn(button, 2);
        _header.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Turning on starts an endless 0.8-second turn only when none runs; turning off stops it and
    /// animates from the current angle mod 360 up to 360 in 0.3 seconds, then sets 0, which looks
    /// the same. An angle of 270 settles through the last 90 degrees.
    /// </summary>
    private void SetSpinning(bool on)
    {
        if (on && _spinning is null)
        {
            var turn = new DoubleAnimation { From = 0, To = 360, Duration = TimeSpan.FromSeconds(0.8), RepeatBehavior = RepeatBehavior.Forever };
            Storyboard.SetTarget(turn, _spin);
            Storyboard.SetTargetProperty(turn, nameof(RotateTransform.Angle));
            _spinning = new Storyboard();
            _spinning.Children.Add(turn);
            _spinning.Begin();
        }
        else if (!on && _spinning is { } board)
        {
            _spinning = null;
            board.Stop();
            var settle = new DoubleAnimation { From = _spin.Angle % 360, To = 360, Duration = TimeSpan.FromSeconds(0.3) };
            Storyboard.SetTarget(settle, _spin);
            Storyboard.SetTargetProperty(settle, nameof(RotateTransform.Angle));
            var end = new Storyboard();
            end.Children.Add(settle);
            end.Completed += (_, _) =>
            {
                end.Stop();
                _spin.Angle = 0;
            };
            end.Begin();
        }
    }

    private void BuildHeaderArt(IReadOnlyList<UiCatalogItem> items)
    {
        // The meadow item heads the page when present, otherwise the first item.
        var itemToImport = items.FirstOrDefault(i => i.Stem.Contains("meadow", StringComparison.Ordinal))
            ?? items.FirstOrDefault();
        var artId = itemToImport?.Id ?? "";
        // The same id, including the empty id of an empty catalog, keeps the current art.
        if (artId == _artId)
        {
            return;
        }

        _artId = artId;
        _headerArt.Children.Clear();
        if (itemToImport is null)
        {
            return;
        }

        var image = CatalogStore.Picture(itemToImport, 1600);
        image.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
        // Scaled about the centre; the clip trims the overflow at the edges.
        image.RenderTransform = new ScaleTransform { ScaleX = 1.1, ScaleY = 1.1 };
        _headerArt.Children.Add(image);

        // A veil fading the art into the page background.
        _headerArt.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            Fill = StoreTheme.Vertical(
                (StoreTheme.WithAlpha(StoreTheme.Background, 0.3), 0),
                (StoreTheme.WithAlpha(StoreTheme.Background, 0.55), 0.45),
                (StoreTheme.Background, 0.95)),
        });
        // Removing first keeps the handler attached once however often the art is rebuilt.
        _headerArt.SizeChanged -= ClipArt;
        _headerArt.SizeChanged += ClipArt;
    }

    private void ClipArt(object sender, SizeChangedEventArgs e)
    {
        _artClip.Rect = new Windows.Foundation.Rect(0, 0, e.NewSize.Width, e.NewSize.Height);
    }

    /// <summary>
    /// Lays out a label in a fixed 88-pixel column beside content that fills the rest.
    /// </summary>
    private static Grid Row(string label, FrameworkElement content)
    {
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new() { Width = new GridLength(88) });
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        var l = RowLabel.Make(label);
        l.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(l);
        Grid.SetColumn(content, 1);
        row.Children.Add(content);
        return row;
    }

    /// <summary>
    /// Rebuilds all four kind chips and the free-only toggle so their selected looks follow the
    /// fields. Every child of _typeChips except _kindRow is removed, which drops the previous
    /// toggle before the new one is added.
    /// </summary>
    private void BuildKindChips()
    {
        _kindRow.Children.Clear();
        Chip("store.explore.all", Kind.All);
        Chip("store.explore.live", Kind.Live);
        Chip("store.explore.still", Kind.Still);
        Chip("store.explore.music", Kind.Music);
        foreach (var child in _typeChips.Children.Where(c => c != _kindRow).ToList())
        {
            _typeChips.Children.Remove(child);
        }

        var freeToggle = StoreButtons.Chip(L.S("store.explore.freeOnly"), _freeOnly, () =>
        {
            _freeOnly = !_freeOnly;
            BuildKindChips();
            Render();
            Remember();
        });
        Grid.SetColumn(freeToggle, 2);
        _typeChips.Children.Add(freeToggle);
    }

    private void BuildOrderChips()
    {
        _orderRow.Children.Clear();
        Order("sort.newest", CatalogSort.Newest);
        Order("sort.popular", CatalogSort.Popular);
    }

    /// <summary>
    /// Chips show only categories some item has, in the order of CatalogCategories.All. A selected
    /// category that no item has any more is cleared; clicking the selected chip again clears it,
    /// clicking another selects that one.
    /// </summary>
    private void BuildCategoryChips(IReadOnlyList<UiCatalogItem> items)
    {
        _categoryChips.Children.Clear();
        var present = items.Select(i => i.Category).OfType<CatalogCategory>().ToHashSet();
        var ordered = CatalogCategories.All.Where(present.Contains).ToList();
        if (_category is { } c && !present.Contains(c))
        {
            _category = null;
        }

        if (ordered.Count == 0)
        {
            // Placeholder chips while no categories are known.
            foreach (var w in new[] { 92, 70, 108, 84, 120, 76 })
            {
                _categoryChips.Children.Add(new Skeleton(16) { Width = w, Height = 32 });
            }
            return;
        }

        foreach (var category in ordered)
        {
            _categoryChips.Children.Add(StoreButtons.Chip(
                L.S(CatalogCategories.StringKey(category)),
                _category == category,
                () =>
                {
                    _category = _category == category ? null : category;
                    // Rebuilt from the current state so only the newly selected chip looks
                    // selected.
                    BuildCategoryChips(Ctx.State?.Catalog.Items ?? Array.Empty<UiCatalogItem>());
                    Render();
                    Remember();
                }));
        }
    }

    private IEnumerable<UiCatalogItem> Filtered(IReadOnlyList<UiCatalogItem> items)
    {
        // A kind mismatch, a different category or a premium item under free-only rejects an item;
        // the rest pass if the term is empty or occurs in the title, ignoring case.
        return items.Where(i =>
        {
            switch (_kind)
            {
                case Kind.Live when i.IsStill:
                    return false;
                case Kind.Still when !i.IsStill:
                    return false;
                // Music here means items in the Music or AudioReactor category; any other category,
                // or none, is left out.
                case Kind.Music when i.Category is not (CatalogCategory.Music or CatalogCategory.AudioReactor):
                    return false;
            }

            if (_category is { } c && i.Category != c)
            {
                return false;
            }

            if (_freeOnly && i.Premium)
            {
                return false;
            }

            return _term.Length == 0 || i.Title.Contains(_term, StringComparison.OrdinalIgnoreCase);
        });
    }

    /// <summary>
    /// Returns without changes while no state exists.
    /// </summary>
    private void Render()
    {
        if (Ctx.State is not { } s)
        {
            return;
        }

        var catalog = s.Catalog;
        string mode;
        List<UiCatalogItem> filtered = new();
        // Skeletons show only while there are no items and a load runs or has not finished; a
        // finished load with no items falls to "empty".
        if (catalog.Items.Count == 0 && (catalog.Loading || !catalog.Loaded))
        {
            mode = "skeleton";
        }
        else
        {
            filtered = Filtered(CatalogStore.Ordered(catalog.Items, _order)).ToList();
            mode = filtered.Count == 0 ? "empty" : "cards";
        }

        // The key joins mode, visible ids and the state key, e.g. "cards#a,b#…"; a new sort order
        // changes the id sequence and so rebuilds the grid.
        var key = mode + "#" + string.Join(",", filtered.Select(i => i.Id)) + "#" + _stateKey;
        if (key == _gridKey)
        {
            return;
        }

        _gridKey = key;
        _grid.Children.Clear();
        _grid.RowDefinitions.Clear();
        _empty.Visibility = Visibility.Collapsed;
        _grid.Visibility = Visibility.Visible;

        if (mode == "empty")
        {
            _grid.Visibility = Visibility.Collapsed;
            // The last catalog load's error beats the generic filter empty line.
            _empty.Text = catalog.Error ?? L.S("workshop.emptyFilter");
            _empty.Visibility = Visibility.Visible;
            return;
        }

        // Twelve skeletons fill three rows; for 9 cards, rows are added at i = 0, 4 and 8, and
        // card 8 lands in row 2, column 0.
        var count = mode == "skeleton" ? 12 : filtered.Count;
        for (var i = 0; i < count; i++)
        {
            if (i % 4 == 0)
            {
                _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            // Each card keeps a 4 : 2.5 width-to-height ratio (1.6).
            var box = new RatioBox(4d / 2.5);
            box.Children.Add(mode == "skeleton" ? SkeletonCard.Make() : RecordCard.Make(Ctx, filtered[i], s, true, 480));
            Grid.SetRow(box, i / 4);
            Grid.SetColumn(box, i % 4);
            _grid.Children.Add(box);
        }
    }

    /// <summary>
    /// Clicking a kind chip selects that kind even if already selected; unlike categories it never
    /// clears back to none.
    /// </summary>
    private void Chip(string key, Kind k)
    {
        _kindRow.Children.Add(StoreButtons.Chip(L.S(key), _kind == k, () =>
        {
            _kind = k;
            BuildKindChips();
            Render();
            Remember();
        }));
    }

    /// <summary>
    /// Sets the sort, rebuilds the sort chips to move the selection, filters again and stores the
    /// state.
    /// </summary>
    private void Order(string key, CatalogSort o)
    {
        _orderRow.Children.Add(StoreButtons.Chip(L.S(key), _order == o, () =>
        {
            _order = o;
            BuildOrderChips();
            Render();
            Remember();
        }));
    }
}
