/*
 * Builds the store home as one vertical scroll column: a featured hero that fills the first
 * screen, then a row of cards for what each screen is showing, then catalog shelves. Update
 * derives three string keys from the incoming state (hero, shelves and screens) and rebuilds a
 * section only when its key differs from the stored one, so unrelated state changes leave built
 * controls alone. The hero shows one entry of a list from CatalogStore at the shared
 * CatalogStore.HeroIndex, and a one-shot timer advances that index while the page is visible and
 * not hovered. Shown and Hidden switch visibility, stop timers and preview clips, and reset the
 * shown picture so it is rebuilt on the next show. A change of zoom bucket clears all three keys,
 * so the next Update rebuilds every section.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Cyvevio.Core.Catalog;
using Cyvevio.Render;
using Windows.UI.Text;

namespace Cyvevio.App.UI.Store
{
    /// <summary>
    /// The store's home page: a rotating featured hero, what each screen is showing and the
    /// catalog shelves. Each part rebuilds only when its own slice of state changes.
    /// </summary>
    internal sealed class HomePage : StorePageBase
    {
        /// <summary>
        /// Only vertical scrolling is allowed. Its vertical offset also decides whether the router
        /// bar is drawn solid.
        /// </summary>
        private readonly ScrollViewer _scroll = new()
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        private readonly StackPanel _column = new();

        /// <summary>
        /// The full-bleed featured area, clipped to its own bounds.
        /// </summary>
        private readonly Grid _hero = new();
        /// <summary>
        /// Kept in step with the hero's size by the SizeChanged handler. This stops the frames in
        /// _pictures, which are scaled to 1.04, from spilling past the hero's edges.
        /// </summary>
        private readonly RectangleGeometry _heroClip = new();

        /// <summary>
        /// The hero frames, stacked; a new one fades in over the old ones.
        /// </summary>
        private readonly Grid _pictures = new()
        {
            Height = 640,
            VerticalAlignment = VerticalAlignment.Top,
            RenderTransformOrigin = new(.5, .5),
            RenderTransform = new ScaleTransform { ScaleX = 1.04, ScaleY = 1.04 },
        };

        /// <summary>
        /// Holds the kicker, title, chips, blurb and buttons of the current hero. It is emptied and
        /// refilled on every ShowHero call.
        /// </summary>
        private readonly Grid _copyHost = new() { Width = 520, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new(StoreTheme.ContentMargin, 232, 0, 0) };
        /// <summary>
        /// Its margin and spacing match the skeleton rail in BuildPlaceholder, so the loading
        /// layout and the loaded layout line up.
        /// </summary>
        private readonly StackPanel _rail = new() { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Margin = new(StoreTheme.ContentMargin, 0, 0, 46) };
        private readonly Grid _heroShade;
        /// <summary>
        /// Sits at the bottom of the hero. It is filled only while there are no heroes and emptied
        /// as soon as there are.
        /// </summary>
        private readonly Grid _placeholder = new();
        private readonly StackPanel _shelves = new() { Spacing = 30, Margin = new(0, 8, 0, 48) };
        /// <summary>
        /// The first child of _shelves, so the on-screen row sits above the catalog shelves.
        /// BuildOnScreen rebuilds it on its own schedule.
        /// </summary>
        private readonly Grid _onScreenHost = new() { Margin = new(StoreTheme.ContentMargin, 0, StoreTheme.ContentMargin, 0) };
        private readonly StackPanel _catalogShelves = new() { Spacing = 30 };

        /// <summary>
        /// Replaced whenever the hero key changes. CatalogStore.HeroIndex indexes into it, and
        /// ShowHero clamps that index because a new list can be shorter.
        /// </summary>
        private List<(UiCatalogItem item, FeaturedCollection? collection)> _heroes = new();
        /// <summary>
        /// Id of the item whose picture is in _pictures. Null means nothing is shown, so the next
        /// picture appears at once without a fade.
        /// </summary>
        private string? _heroShownId;
        private bool _heroHovered;
        private bool _visible;
        /// <summary>
        /// Created on first use in RestartHeroTimer and reused after that.
        /// </summary>
        private DispatcherQueueTimer? _heroTimer;

        /// <summary>
        /// Empty means the section was never built. Every real key contains at least one '#', so it
        /// can never equal an empty string, and clearing a key always forces that section to
        /// rebuild.
        /// </summary>
        private string _heroKey = "", _shelvesKey = "", _screensKey = "";

        public HomePage(StoreContext ctx, StoreRoute route) : base(ctx, route)
        {
            _heroShade = Shade();
            // Layers are added bottom to top: placeholder, pictures, shade, copy, rail. The shade
            // therefore darkens the pictures but not the text or thumbnails drawn above it.
            _hero.Clip = _heroClip;
            _hero.Children.Add(_placeholder);
            _hero.Children.Add(_pictures);
            _hero.Children.Add(_heroShade);
            _hero.Children.Add(_copyHost);
            _hero.Children.Add(_rail);
            _hero.SizeChanged += (_, e) => _heroClip.Rect = new(0, 0, e.NewSize.Width, e.NewSize.Height);
            // Hovering pauses rotation. Leaving calls RestartHeroTimer, which only starts the
            // timer again if the page is visible and there is more than one hero.
            _hero.PointerEntered += (_, _) => { _heroHovered = true; _heroTimer?.Stop(); };
            _hero.PointerExited += (_, _) => { _heroHovered = false; RestartHeroTimer(); };

            _shelves.Children.Add(_onScreenHost);
            _shelves.Children.Add(_catalogShelves);
            _column.Children.Add(_hero);
            _column.Children.Add(_shelves);
            _scroll.Content = _column;
            Children.Add(_scroll);

            // A zoom step needs every slice rebuilt, and the next catalog redraw would do
            // that by chance rather than by promise.
            var bucket = CatalogStore.ZoomBucket;
            // The handler captures this page, and the static event holds on to it until the
            // unsubscribe when the window closes.
            StoreWindow.ZoomChanged += OnZoomChanged;
            ctx.Window.Closed += (_, _) => StoreWindow.ZoomChanged -= OnZoomChanged;

            // The hero takes the page's full height, so it fills the first viewport and the
            // shelves start below the fold.
            SizeChanged += (_, e) => _hero.Height = e.NewSize.Height;
            // The bar turns solid once the column has scrolled more than 24 pixels.
            _scroll.ViewChanged += (_, _) => Ctx.Router.BarSolid = _scroll.VerticalOffset > 24;

            void OnZoomChanged()
            {
                // Zoom steps that stay within the same bucket return here and rebuild nothing.
                if (CatalogStore.ZoomBucket == bucket) return;
                bucket = CatalogStore.ZoomBucket;
                // The rebuild is queued to run later on the page's dispatcher.
                DispatcherQueue.TryEnqueue(() =>
                {
                    // Clearing all three keys makes every comparison in Update fail. If no state
                    // exists yet, the keys simply stay empty, and the first Update that arrives
                    // rebuilds everything.
                    _heroKey = _shelvesKey = _screensKey = "";
                    if (Ctx.State is { } s) Update(s);
                });
            }
        }

        public override void Update(UiState s)
        {
            CatalogStore.Observe(Ctx, s, DispatcherQueue);
            var catalog = s.Catalog;
            var items = catalog.Items;
            // One entry per item, in catalog order. For two items this gives "a:True:…|b:False:…",
            // so any change to these fields or to the order changes the key.
            var catalogKey = string.Join("|", items.Select(i => $"{i.Id}:{i.Installed}:{i.LocalId}:{i.Premium}:{i.FreeUntil}"));
            // Shared by the hero and shelf keys: premium status, the installing flag, and what
            // each screen shows.
            var entitlement = $"{s.Premium.IsPremium}#{catalog.Installing}#{string.Join(",", s.Screens.Select(x => x.Shows))}";

            // On top of the shared parts, the hero depends on the loading and loaded flags, which
            // choose between a skeleton and a bare wash, and on the starred wallpaper ids that its
            // favourite button reflects.
            var heroKey = $"{catalogKey}#{entitlement}#{catalog.Loading}#{catalog.Loaded}#{string.Join(",", s.Wallpapers.Where(w => w.Starred).Select(w => w.Id))}";
            if (heroKey != _heroKey)
            {
                _heroKey = heroKey;
                // ShowHero clamps the shared index to the new list's length.
                _heroes = CatalogStore.Heroes(items);
                ShowHero();
            }

            // Must be checked after the hero block, because BuildShelves reads _heroes to keep
            // featured items out of the picks.
            var shelvesKey = $"{catalogKey}#{entitlement}#{s.Screens.Count}";
            if (shelvesKey != _shelvesKey)
            {
                _shelvesKey = shelvesKey;
                BuildShelves(s);
            }

            // Covers each screen's device and what it shows, the playlist positions and timings,
            // and the title and thumbnail of every wallpaper that is on a screen.
            var screensKey = ScreensKey(s);
            if (screensKey != _screensKey)
            {
                _screensKey = screensKey;
                BuildOnScreen(s);
            }
        }

        /// <summary>
        /// A thumbnail landing only matters to the on-screen cards, and only when its
        /// wallpaper is playing on one of the screens.
        /// </summary>
        public override void SetThumbnail(string id, string path)
        {
            // Rebuilds the whole on-screen row, which reads thumbnails again through
            // Ctx.Thumbnails. The stored screens key is left as it is, because the state has not
            // changed.
            if (Ctx.State is { } s && s.Screens.Any(x => x.Shows == id))
                BuildOnScreen(s);
        }

        public override void Shown(StoreRoute route)
        {
            base.Shown(route);
            _visible = true;
            Ctx.Actions.LoadCatalogIfNeeded();
            // The bar is set from the current offset when the page is shown, not only when it
            // scrolls.
            Ctx.Router.BarSolid = _scroll.VerticalOffset > 24;
            // Hidden removed every frame, so clearing the id sends ShowHero down the first-frame
            // path and the picture appears without a fade.
            _heroShownId = null;
            ShowHero();
        }

        public override void Hidden()
        {
            _visible = false;
            _heroTimer?.Stop();
            // Each frame's delay timer and clip are stopped before the frames are dropped from the
            // tree.
            foreach (var child in _pictures.Children.OfType<HeroFrame>()) child.Stop();
            _pictures.Children.Clear();
            _heroShownId = null;
        }

        // MARK: Hero

        /// <summary>
        /// Three washes over the picture: a horizontal one darkening the side the copy sits
        /// on, a vertical one fading into the page background at the bottom, and a short one
        /// at the top.
        /// </summary>
        private static Grid Shade()
        {
            // The side and top washes use this colour, while the bottom wash uses the page
            // Background so the hero blends into the page. The horizontal wash runs from alpha .82
            // at the left edge, where the copy sits, to .4 at 38% and clear from 62%.
            var background = StoreTheme.Rgb(14, 15, 18);
            return new()
            {
                IsHitTestVisible = false,
                Children =
                {
                    new Rectangle
                    {
                        Fill = StoreTheme.Horizontal(
                            (StoreTheme.WithAlpha(background, .82), 0),
                            (StoreTheme.WithAlpha(background, .4), .38),
                            (StoreTheme.WithAlpha(background, 0), .62)),
                    },
                    new Rectangle
                    {
                        Fill = StoreTheme.Vertical(
                            (StoreTheme.WithAlpha(StoreTheme.Background, 0), .38),
                            (StoreTheme.WithAlpha(StoreTheme.Background, .6), .6),
                            (StoreTheme.Background, .78)),
                    },
                    new Rectangle
                    {
                        Fill = StoreTheme.Vertical(
                            (StoreTheme.WithAlpha(background, .55), 0),
                            (StoreTheme.WithAlpha(background, 0), .18)),
                    },
                },
            };
        }

        private void ShowHero()
        {
            // With no state there is nothing to draw, and the current content is left as it is.
            if (Ctx.State is not { } s) return;
            // With no heroes, everything is torn down and the placeholder shows instead. It is a
            // skeleton while the catalog is loading or not yet loaded, and a bare wash once it has
            // loaded empty.
            if (_heroes.Count == 0)
            {
                _heroTimer?.Stop();
                foreach (var child in _pictures.Children.OfType<HeroFrame>()) child.Stop();
                _pictures.Children.Clear();
                _heroShownId = null;
                _copyHost.Children.Clear();
                _rail.Children.Clear();
                _heroShade.Visibility = Visibility.Collapsed;
                BuildPlaceholder(s.Catalog.Loading || !s.Catalog.Loaded);
                return;
            }
            _placeholder.Children.Clear();
            _heroShade.Visibility = Visibility.Visible;

            // Count is at least 1 here, so the upper bound is never below 0. If the index was 7
            // and only three heroes remain, it becomes 2 and is stored back, so the rail and timer
            // continue from a valid slot.
            var index = Math.Clamp(CatalogStore.HeroIndex, 0, _heroes.Count - 1);
            CatalogStore.HeroIndex = index;
            var (item, collection) = _heroes[index];

            // The picture only changes when the featured item does. The first one lands at
            // once; later ones fade in over the old frames, which go once the fade ends.
            if (_visible && _heroShownId != item.Id)
            {
                // Must be read before _heroShownId is overwritten on the next line.
                var first = _heroShownId == null;
                _heroShownId = item.Id;
                var frame = new HeroFrame(item);
                _pictures.Children.Add(frame);
                // Collected after the new frame is added and excluded by reference. Only frames
                // present now are removed when this fade ends.
                var old = _pictures.Children.OfType<HeroFrame>().Where(f => !ReferenceEquals(f, frame)).ToList();
                if (first)
                {
                    // The first picture replaces any leftovers straight away.
                    foreach (var f in old) { f.Stop(); _pictures.Children.Remove(f); }
                }
                else
                {
                    // The new frame starts transparent and fades to full opacity over 450. Its
                    // completion removes the frames captured in old; a frame added during the fade
                    // is not in that list and is cleaned up by a later call.
                    frame.Opacity = 0;
                    CatalogStore.Fade(frame, 1, 450, () =>
                    {
                        foreach (var f in old) { f.Stop(); _pictures.Children.Remove(f); }
                    });
                }
            }

            // The copy and the rail are rebuilt even when the picture stays the same, so buttons
            // that take the state reflect the latest install and favourite status.
            _copyHost.Children.Clear();
            _copyHost.Children.Add(Copy(s, item, collection));
            BuildRail(index);
            // Restarting on every show gives a manually chosen hero a full nine seconds before the
            // next rotation.
            RestartHeroTimer();
        }

        private void RestartHeroTimer()
        {
            if (_heroTimer == null)
            {
                // Non-repeating. Each tick calls ShowHero, which calls RestartHeroTimer again, so
                // the timer keeps itself running.
                _heroTimer = DispatcherQueue.CreateTimer();
                _heroTimer.Interval = TimeSpan.FromSeconds(9);
                _heroTimer.IsRepeating = false;
                _heroTimer.Tick += (_, _) => CatalogStore.Safe(() =>
                {
                    // The conditions are checked again at tick time, because visibility or hover
                    // may have changed since the timer started.
                    if (!_visible || _heroHovered || _heroes.Count == 0) return;
                    // Wraps around: with three heroes, index 2 moves to 0.
                    CatalogStore.HeroIndex = (CatalogStore.HeroIndex + 1) % _heroes.Count;
                    ShowHero();
                });
            }
            _heroTimer.Stop();
            // A single hero never rotates.
            if (_visible && !_heroHovered && _heroes.Count > 1) _heroTimer.Start();
        }

        private FrameworkElement Copy(UiState s, UiCatalogItem item, FeaturedCollection? collection)
        {
            var stack = new StackPanel { Spacing = 14 };
            stack.Children.Add(StoreFonts.Label(L.S("store.home.kicker"), 11, StoreFonts.Bold, StoreTheme.Soft, 1.4, 1, Microsoft.UI.Xaml.TextAlignment.Left));
            var title = StoreFonts.Label(item.Title, 58, StoreFonts.Heavy, StoreTheme.Text, -1.6, 2, Microsoft.UI.Xaml.TextAlignment.Left);
            // Tightens the 58-point title's default line height by 4.
            title.LineHeight = StoreFonts.LineHeight(58) - 4;
            stack.Children.Add(title);

            var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            foreach (var chip in Chips(item)) chips.Children.Add(HeroChip(chip));
            stack.Children.Add(chips);

            if (collection != null)
            {
                // A collection without a blurb of its own comes back as its key, so only a
                // real text is shown.
                var blurb = L.S(collection.BlurbKey);
                if (!string.IsNullOrEmpty(blurb) && !blurb.StartsWith("featured.blurb", StringComparison.Ordinal))
                {
                    var line = StoreFonts.Label(blurb, 15, StoreFonts.Regular, StoreTheme.Rgb(207, 211, 218),
                        maxLines: 4, align: Microsoft.UI.Xaml.TextAlignment.Left);
                    // Adds a net 5.25 to the default line height for 15-point text.
                    line.LineHeight = StoreFonts.LineHeight(15) + 8.25 - 3;
                    line.MaxWidth = 440;
                    line.HorizontalAlignment = HorizontalAlignment.Left;
                    line.Margin = new(0, 2, 0, 0);
                    stack.Children.Add(line);
                }
            }

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new(0, 10, 0, 0) };
            buttons.Children.Add(UseButton.Make(Ctx, item, s, 48));
            buttons.Children.Add(GlassCapsule(L.S("store.details"), () => Ctx.Router.Go(StoreRoute.Record(item.Id))));
            buttons.Children.Add(FavoriteButton.Make(Ctx, item.LocalId, s, 48));
            stack.Children.Add(buttons);
            return stack;
        }

        private static IEnumerable<string> Chips(UiCatalogItem item)
        {
            // Yields two or three chips: the still or live badge, the category if the item has
            // one, and a chip chosen by the same still flag.
            yield return CatalogStore.Capitalized(L.S(item.IsStill ? "badge.still" : "badge.live"));
            if (item.Category is { } category) yield return L.S(CatalogCategories.StringKey(category));
            yield return L.S(item.IsStill ? "store.chip.zero" : "store.chip.battery");
        }

        private static Border HeroChip(string text) => Capsule.Round(new Border
        {
            Padding = new(10, 5, 10, 5),
            Background = StoreTheme.Brush(StoreTheme.White(.12)),
            Child = StoreFonts.Label(text, 12, StoreFonts.Regular, StoreTheme.Rgb(214, 217, 223), maxLines: 1, align: Microsoft.UI.Xaml.TextAlignment.Left),
        });

        /// <summary>
        /// The secondary action: a glass capsule with a faint rim that darkens while pressed.
        /// </summary>
        private static PlainButton GlassCapsule(string title, System.Action click)
        {
            var label = StoreFonts.Label(title, 15, StoreFonts.Regular, StoreTheme.Text, maxLines: 1, align: Microsoft.UI.Xaml.TextAlignment.Left);
            label.VerticalAlignment = VerticalAlignment.Center;
            var plate = Capsule.Round(new Border
            {
                Height = 48,
                Padding = new(20, 0, 20, 0),
                Background = StoreTheme.Material(StoreTheme.GlassFill),
                Child = label,
            });
            // A rim radius of 24 is half the plate's height of 48, so the rim follows the
            // capsule's shape.
            var button = new PlainButton(Rim.Over(plate, StoreTheme.White(.12), 24, 1), click) { VerticalAlignment = VerticalAlignment.Center };
            // Pressing swaps the glass fill for a darker translucent one, and releasing restores
            // it.
            button.Pressed += pressed => plate.Background = StoreTheme.Material(pressed ? StoreTheme.Rgba(28, 30, 36, .8) : StoreTheme.GlassFill);
            return button;
        }

        /// <summary>
        /// One thumbnail per featured item, the current one larger, ringed and shadowed;
        /// choosing one turns the hero to it.
        /// </summary>
        private void BuildRail(int index)
        {
            _rail.Children.Clear();
            for (var i = 0; i < _heroes.Count; i++)
            {
                var (item, _) = _heroes[i];
                var active = i == index;
                // The active thumbnail is 184 by 114 and the others are 138 by 86. Because they
                // align to the bottom, the active one stands taller.
                var w = active ? 184.0 : 138;
                var h = active ? 114.0 : 86;

                var thumb = new Grid { Width = w, Height = h, CornerRadius = new(14) };
                thumb.Children.Add(CatalogStore.Picture(item, 400));
                thumb.Children.Add(new Rectangle { RadiusX = 14, RadiusY = 14, Stroke = StoreTheme.Brush(active ? StoreTheme.Text : StoreTheme.White(.1)), StrokeThickness = active ? 2 : 1, IsHitTestVisible = false });
                // Only the active thumbnail is wrapped in a shadow.
                var target = active ? (UIElement)StoreShadow.Wrap(thumb, StoreTheme.Black(.5), 17, 14, 14, 0) : thumb;
                target.Opacity = active ? 1 : .7;
                // A for loop shares one variable i across all iterations, so each click handler
                // needs its own copy of the index.
                var slot = i;
                // ShowHero also rebuilds this rail, so the chosen thumbnail becomes the large one.
                var button = new PlainButton(target, () => { CatalogStore.HeroIndex = slot; ShowHero(); }, item.Title) { VerticalAlignment = VerticalAlignment.Bottom };
                button.ContextFlyout = CatalogStore.ContextMenu(Ctx, item);
                _rail.Children.Add(button);
            }
        }

        private void BuildPlaceholder(bool loading)
        {
            _placeholder.Children.Clear();
            var wash = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(1, 1) };
            // Stops are spread evenly from 0 to 1; five colours land at 0, .25, .5, .75 and 1. A
            // single colour goes at 0, which avoids dividing by zero.
            for (var i = 0; i < StoreTheme.Spectrum.Length; i++)
                wash.GradientStops.Add(new() { Color = StoreTheme.WithAlpha(StoreTheme.Spectrum[i], .12), Offset = StoreTheme.Spectrum.Length == 1 ? 0 : (double)i / (StoreTheme.Spectrum.Length - 1) });
            _placeholder.Children.Add(new Rectangle { Fill = wash });
            _placeholder.Children.Add(new Rectangle { Fill = StoreTheme.Vertical((StoreTheme.WithAlpha(StoreTheme.Background, 0), .5), (StoreTheme.Background, 1)) });
            // Once the catalog has loaded with no heroes, only the wash is shown, without
            // skeletons.
            if (!loading) return;

            // Uses the same top-left placement as _copyHost, so the skeleton sits where the real
            // copy will appear.
            var copy = new StackPanel { Spacing = 14, Margin = new(StoreTheme.ContentMargin, 232, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
            copy.Children.Add(Sized(new Skeleton(6), 110, 11));
            copy.Children.Add(Sized(new Skeleton(12), 420, 58));
            var lines = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            foreach (var w in new[] { 64.0, 90, 110 }) lines.Children.Add(Sized(new Skeleton(12), w, 24));
            copy.Children.Add(lines);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new(0, 10, 0, 0) };
            buttons.Children.Add(Sized(new Skeleton(24), 130, 48));
            buttons.Children.Add(Sized(new Skeleton(24), 130, 48));
            copy.Children.Add(buttons);
            _placeholder.Children.Add(copy);

            // One large slot and six small ones, at the same sizes as the active and inactive
            // thumbnails in BuildRail.
            var rail = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Margin = new(StoreTheme.ContentMargin, 0, 0, 46) };
            rail.Children.Add(Sized(new Skeleton(14), 184, 114));
            for (var i = 0; i < 6; i++) rail.Children.Add(Sized(new Skeleton(14), 138, 86));
            foreach (FrameworkElement child in rail.Children) child.VerticalAlignment = VerticalAlignment.Bottom;
            _placeholder.Children.Add(rail);
        }

        /// <summary>
        /// Sets a fixed size and left alignment, then returns the same element so calls can be
        /// nested inline.
        /// </summary>
        private static FrameworkElement Sized(FrameworkElement e, double w, double h) { e.Width = w; e.Height = h; e.HorizontalAlignment = HorizontalAlignment.Left; return e; }

        // MARK: Shelves

        private void BuildShelves(UiState s)
        {
            // Only the catalog shelves are cleared. The on-screen row has its own key and is left
            // in place.
            _catalogShelves.Children.Clear();
            var items = s.Catalog.Items;
            var heroIds = _heroes.Select(h => h.item.Id).ToHashSet();

            // Takes one pick per shelf: the most installed item that is not already a hero. For a
            // shelf whose items are all heroes, MaxBy returns null, and OfType drops it.
            var picks = CatalogStore.Shelves(items)
                .Select(shelf => shelf.Item2.Where(i => !heroIds.Contains(i.Id)).MaxBy(i => i.Installs))
                .OfType<UiCatalogItem>()
                .ToList();
            if (picks.Count > 0)
                _catalogShelves.Children.Add(RecordShelf(s, L.S("store.home.picks"), L.S("store.home.picks.subtitle"), picks));

            // The five most installed items. Hero items are not excluded from this shelf.
            var top = items.OrderByDescending(i => i.Installs).Take(5).ToList();
            if (top.Count > 0) _catalogShelves.Children.Add(TopShelf(s, top));

            // At most twelve stills, in catalog order.
            var stills = items.Where(i => i.IsStill).Take(12).ToList();
            if (stills.Count > 0)
                _catalogShelves.Children.Add(RecordShelf(s, L.S("store.home.stills"), L.S("store.home.stills.subtitle"), stills));

            // At most twelve items that are neither premium nor stills.
            var free = items.Where(i => !i.Premium && !i.IsStill).Take(12).ToList();
            if (free.Count > 0)
                _catalogShelves.Children.Add(RecordShelf(s, L.S("store.home.free"), L.S("store.home.free.subtitle"), free));
        }

        /// <summary>
        /// Cards default to 330 by 186, and each paging step covers a card plus 16.
        /// </summary>
        private FrameworkElement RecordShelf(UiState s, string title, string subtitle, List<UiCatalogItem> items, double w = 330, double h = 186)
        {
            // The arrows page the strip three records at a time.
            var strip = new ShelfStrip(w + 16, 20);
            foreach (var item in items)
            {
                var clip = new Grid { Width = w, Height = h };
                clip.Children.Add(RecordCard.Make(Ctx, item, s, true, 660));
                strip.Add(clip);
            }

            var arrows = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            arrows.Children.Add(Arrow(StoreIcon.Back, () => strip.Page(-3)));
            arrows.Children.Add(Arrow(StoreIcon.Forward, () => strip.Page(3)));
            var header = ShelfHeader.Make(title, subtitle, arrows);
            header.Margin = new(StoreTheme.ContentMargin, 0, StoreTheme.ContentMargin, 0);

            var stack = new StackPanel { Spacing = 14 };
            stack.Children.Add(header);
            stack.Children.Add(strip);
            return stack;
        }

        private static PlainButton Arrow(StoreIcon icon, System.Action click)
        {
            var grid = new Grid { Width = 30, Height = 30 };
            grid.Children.Add(new Ellipse { Fill = StoreTheme.Brush(StoreTheme.White(.08)) });
            var glyph = StoreIcons.View(icon, 14, 2.4);
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            glyph.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(glyph);
            return new(grid, click);
        }

        /// <summary>
        /// The most installed records, each with its rank drawn large and overlapping the
        /// left edge of its card.
        /// </summary>
        private FrameworkElement TopShelf(UiState s, List<UiCatalogItem> items)
        {
            var header = ShelfHeader.Make(L.S("store.home.top"), L.S("store.home.top.subtitle"));
            header.Margin = new(StoreTheme.ContentMargin, 0, StoreTheme.ContentMargin, 0);
            // Cells are 26 apart.
            var strip = new ShelfStrip(0, 14) { Spacing = 26 };
            for (var i = 0; i < items.Count; i++)
            {
                var cell = new Grid { Height = 150 };
                cell.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                cell.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

                // Ranks start at 1.
                var number = OutlinedNumber(i + 1);
                number.VerticalAlignment = VerticalAlignment.Bottom;
                // Keeps the number drawn above the card that slides underneath it.
                Canvas.SetZIndex(number, 1);

                // The negative left margin pulls the card 26 under the number's column, so the
                // digits overlap its edge.
                var thumb = new Grid { Width = 250, Height = 150, Margin = new(-26, 0, 0, 0) };
                thumb.Children.Add(RecordCard.Make(Ctx, items[i], s, false, 500));
                Grid.SetColumn(thumb, 1);

                cell.Children.Add(thumb);
                cell.Children.Add(number);
                strip.Add(cell);
            }

            var stack = new StackPanel { Spacing = 14 };
            stack.Children.Add(header);
            stack.Children.Add(strip);
            return stack;
        }

        /// <summary>
        /// A rank number in the page background colour, outlined by translucent white copies
        /// of itself offset in a small circle around it.
        /// </summary>
        private static FrameworkElement OutlinedNumber(int n)
        {
            // The rank is drawn 17 times: 16 white copies set 1.5 pixels out at even angles (for i
            // = 4, the angle is π/2 and the offset is (0, 1.5)), then one copy in the background
            // colour on top, which leaves only a thin rim showing.
            const double size = 120;
            var box = new Grid { Height = 96, IsHitTestVisible = false };
            Grid Glyph(Windows.UI.Color color, double dx, double dy)
            {
                var number = StoreFonts.Label(n.ToString(System.Globalization.CultureInfo.InvariantCulture), size, StoreFonts.Black, color, tracking: -6, maxLines: 1, align: Microsoft.UI.Xaml.TextAlignment.Left);
                number.VerticalAlignment = VerticalAlignment.Bottom;
                var grid = new Grid { RenderTransform = new TranslateTransform { X = dx, Y = dy }, VerticalAlignment = VerticalAlignment.Bottom };
                grid.Children.Add(number);
                // The negative bottom margin lets the 120-point glyph hang below the 96-high box.
                grid.Margin = new(0, 0, 0, -22);
                return grid;
            }
            const int steps = 16;
            for (var i = 0; i < steps; i++)
            {
                var angle = (double)i / steps * 2 * Math.PI;
                box.Children.Add(Glyph(StoreTheme.White(.35), Math.Cos(angle) * 1.5, Math.Sin(angle) * 1.5));
            }
            box.Children.Add(Glyph(StoreTheme.Background, 0, 0));
            return box;
        }

        // MARK: Screen now

        private static string ScreensKey(UiState s) =>
            string.Join("|", s.Screens.Select(x => $"{x.Device}:{x.Shows}"))
            + "#" + string.Join("|", (s.Playlists ?? []).Select(p => $"{p.WallpaperId}:{p.Count}:{p.Position}:{p.NextChange}"))
            + "#" + string.Join("|", s.Wallpapers.Where(w => s.Screens.Any(x => x.Shows == w.Id)).Select(w => $"{w.Id}:{w.Title}:{w.Thumbnail}"));

        private void BuildOnScreen(UiState s)
        {
            // Rebuilds the whole row from scratch each time: the header with its link to the
            // screens route, then the cards.
            _onScreenHost.Children.Clear();
            var stack = new StackPanel { Spacing = 14 };
            var link = StoreFonts.Label(L.S("store.home.manageScreens"), 13, StoreFonts.Regular, StoreTheme.Rgb(174, 179, 188), maxLines: 1, align: Microsoft.UI.Xaml.TextAlignment.Left);
            link.TextDecorations = Windows.UI.Text.TextDecorations.Underline;
            stack.Children.Add(ShelfHeader.Make(L.S("store.home.onScreen"), null, new PlainButton(link, () => Ctx.Router.Go(StoreRoute.Screens))));

            var grid = new Grid { ColumnSpacing = 14 };
            // One equal-width star column per screen. With no screens, only the header remains.
            for (var i = 0; i < s.Screens.Count; i++)
            {
                grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                var card = ScreenNowCard(s, i);
                Grid.SetColumn(card, i);
                grid.Children.Add(card);
            }
            stack.Children.Add(grid);
            _onScreenHost.Children.Add(stack);
        }

        private FrameworkElement ScreenNowCard(UiState s, int index)
        {
            // ScreenContent.Of supplies the picture, title, detail and still flag shown on the
            // card.
            var c = ScreenContent.Of(s, s.Screens[index], Ctx.Thumbnails);
            var thumb = new ArtCard(CatalogStore.LocalPicture(c.Picture), null, null, null, false, 12) { View = { Width = 120, Height = 68 } };
            var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(StoreFonts.Label(CatalogStore.ScreenName(s, index), 12, StoreFonts.Regular, StoreTheme.Muted, maxLines: 1, align: Microsoft.UI.Xaml.TextAlignment.Left));
            text.Children.Add(StoreFonts.Label(c.Title, 15, StoreFonts.Semibold, StoreTheme.Text, maxLines: 1, align: Microsoft.UI.Xaml.TextAlignment.Left));
            // The detail line is coloured by whether the content is a still or live.
            text.Children.Add(StoreFonts.Label(c.Detail, 12, StoreFonts.Regular, c.IsStill ? StoreTheme.Still : StoreTheme.Live, maxLines: 1, align: Microsoft.UI.Xaml.TextAlignment.Left));

            var grid = new Grid { ColumnSpacing = 14 };
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            grid.Children.Add(thumb.View);
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);

            var card = Rim.Over(new Border
            {
                Padding = new(10),
                CornerRadius = new(18),
                Background = StoreTheme.Brush(StoreTheme.Card),
                Child = grid,
            }, StoreTheme.White(.06), 18, 1);
            // The whole card is clickable and leads to the screens route, just like the header
            // link.
            return new PlainButton(card, () => Ctx.Router.Go(StoreRoute.Screens)) { HorizontalAlignment = HorizontalAlignment.Stretch };
        }

        /// <summary>
        /// One featured picture. A live item gets its preview clip laid over the still after a
        /// short delay, and only once the frame is in the visual tree.
        /// </summary>
        private sealed class HeroFrame : Grid
        {
            private ClipPlayer? _clip;
            private readonly DispatcherQueueTimer? _wait;

            public HeroFrame(UiCatalogItem item)
            {
                IsHitTestVisible = false;
                Children.Add(CatalogStore.Picture(item, 1600));
                // For a still item, or a live item with no preview clip, the frame is just the
                // picture and no timer is created.
                if (item.IsStill || PreviewVideos.Clip(item) == null) return;
                _wait = DispatcherQueue.CreateTimer();
                _wait.Interval = TimeSpan.FromSeconds(0.6);
                _wait.IsRepeating = false;
                _wait.Tick += (_, _) => CatalogStore.Safe(() =>
                {
                    // A frame that is not in the visual tree (for example, already removed) gets
                    // no clip. The timer fires only once, so no later attempt is made.
                    if (XamlRoot == null) return;
                    _clip = new(item);
                    Children.Add(_clip);
                });
                _wait.Start();
            }

            /// <summary>
            /// Called before a frame is removed, so a pending delay never adds a clip and a running
            /// clip stops. Calling it on a frame without a timer or clip does nothing.
            /// </summary>
            public void Stop() { _wait?.Stop(); _clip?.Stop(); _clip = null; }
        }
    }
}
