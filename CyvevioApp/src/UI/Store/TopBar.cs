/*
 * Builds a pinned top navigation bar as a Grid with these layers: a backdrop gradient, a brand
 * mark on the left, a centered glass capsule of section tabs with a pill that sits behind the
 * active tab, and a row of trailing action buttons on the right. SetRoute restyles the tab labels,
 * moves the pill and rebuilds the trailing buttons. The router's BarSolidChanged event drives
 * SetSolid, which fades the backdrop, swaps the capsule materials and rebuilds. Update rebuilds
 * only when the screen count changes. Every Rebuild keeps Interactive in step with the current
 * buttons and then raises Changed.
 */
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;
using Path = System.IO.Path;

namespace Cyvevio.App.UI.Store;

/// <summary>
/// The pinned top nav over a scrolling page (TopBar): the TallaRia brand on
/// the left padding edge, a glass section tab capsule with a sliding ivory pill
/// that eases to the active section, and per-section trailing actions on
/// the right.
/// </summary>
internal sealed class TopBar : Grid
{
    /// <summary>
    /// Shadow opacity of the capsule while the bar is not solid; SetSolid drops it to 0 once the
    /// bar turns solid.
    /// </summary>
    private const double CapsuleShadow = 0.45;

    private readonly StoreContext _ctx;
    /// <summary>
    /// Backdrop gradient that starts invisible and is faded in only while the bar is solid; it is
    /// not hit-testable, so it never blocks pointer input to the page beneath.
    /// </summary>
    private readonly Rectangle _fade = new() { IsHitTestVisible = false, Opacity = 0 };
    /// <summary>
    /// Trailing action row; each Rebuild discards its children and creates them again.
    /// </summary>
    private readonly StackPanel _right = new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 10,
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly Grid _capsuleHost;
    /// <summary>
    /// Border ring, the topmost layer of _capsuleGlass, whose brush SetSolid recolours.
    /// </summary>
    private readonly Border _capsule;
    private readonly Grid _capsuleGlass;
    private readonly StackPanel _tabs = new() { Orientation = Orientation.Horizontal, Spacing = 2 };
    private readonly Canvas _pillLayer = new() { IsHitTestVisible = false };
    private readonly Border _pill = new()
    {
        Background = StoreTheme.Brush(StoreTheme.Text),
        Height = 32, CornerRadius = new CornerRadius(16),
    };
    private readonly TranslateTransform _pillMove = new();
    /// <summary>
    /// Filled once in the constructor with one entry per StoreRoute.Sections value; SetRoute and
    /// PlacePill look up tabs and labels here.
    /// </summary>
    private readonly Dictionary<StoreSection, (PlainButton Tab, TextBlock Label)> _tabButtons = new();
    private readonly FrameworkElement _brand;
    private StoreRoute _route = StoreRoute.Home;
    /// <summary>
    /// Screen count shown in the screens pill, never below 1; Update compares new counts against
    /// it.
    /// </summary>
    private int _screens = 1;
    private bool _solid;
    /// <summary>
    /// Section the pill was last placed under, or null when it is hidden or not yet placed; a null
    /// value makes the next placement jump instead of slide.
    /// </summary>
    private StoreSection? _pillAt;

    public event Action? Changed;

    /// <summary>Elements of the bar that take pointer input.</summary>
    public List<FrameworkElement> Interactive { get; } = [];

    public TopBar(StoreContext ctx)
    {
        _ctx = ctx;
        VerticalAlignment = VerticalAlignment.Top;
        Height = 106;

        // Backdrop stays at 95% of the background colour down to 40% of its height, then fades to
        // fully transparent at the bottom.
        _fade.Fill = StoreTheme.Vertical((StoreTheme.WithAlpha(StoreTheme.Background, 0.95), 0.4),
                                       (StoreTheme.WithAlpha(StoreTheme.Background, 0.0), 1.0));
        Children.Add(_fade);

        Grid row = new() { Margin = new Thickness(StoreTheme.ContentMargin, StoreTheme.BarDrop, StoreTheme.ContentMargin, 0), Height = StoreTheme.BarHeight };
        _brand = Brand();
        row.Children.Add(_brand);
        row.Children.Add(_right);
        Children.Add(row);

        // The ivory pill sits under the tabs and eases between them.
        _pill.RenderTransform = _pillMove;
        _pillLayer.Children.Add(_pill);
        // The pill canvas is added before the tabs so it draws behind them, and both share the
        // plate's origin, so a tab's X within _tabs is also the pill's X.
        Grid tabPlate = new();
        tabPlate.Children.Add(_pillLayer);
        tabPlate.Children.Add(_tabs);
        foreach (StoreSection s in StoreRoute.Sections)
        {
            TextBlock label = StoreFonts.Label(StoreRoute.Title(s), 13, StoreFonts.Medium,
                StoreTheme.NavText, align: TextAlignment.Center);
            label.VerticalAlignment = VerticalAlignment.Center;
            // In each iteration the lambda captures its own s, so every tab routes to its own
            // section.
            PlainButton tab = new(new Border
            {
                Padding = new Thickness(16, 8, 16, 8),
                Child = label,
                Background = StoreTheme.Brush(StoreTheme.White(0))
            }, () => _ctx.Router.Go(new StoreRoute(s)));
            _tabButtons[s] = (tab, label);
            _tabs.Children.Add(tab);
            Interactive.Add(tab);
        }

        // The glassy fill, the white border ring and the shadow are separate
        // layers of the capsule.
        _capsuleGlass = new Grid();
        _capsule = new Border
        {
            CornerRadius = new CornerRadius(21),
            BorderBrush = StoreTheme.Brush(StoreTheme.White(0.12)),
            BorderThickness = new Thickness(1),
            IsHitTestVisible = false,
        };
        // Child order matters: the glass fill must stay at index 0 because SetSolid finds it
        // there, and the ring is added last so it draws over the tabs.
        _capsuleGlass.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(21),
            Background = StoreTheme.Material(StoreTheme.GlassFill),
        });
        _capsuleGlass.Children.Add(new Border { Padding = new Thickness(5), Child = tabPlate });
        _capsuleGlass.Children.Add(_capsule);
        _capsuleHost = StoreShadow.Wrap(_capsuleGlass, StoreTheme.Black(CapsuleShadow),
            radius: 15, y: 8, cornerRadius: 21);
        _capsuleHost.HorizontalAlignment = HorizontalAlignment.Center;
        _capsuleHost.VerticalAlignment = VerticalAlignment.Top;
        _capsuleHost.Margin = new Thickness(0, 43, 0, 0);
        Children.Add(_capsuleHost);

        // Re-seat the pill whenever the tab row reflows (route or window size).
        _tabs.LayoutUpdated += (_, _) => PlacePill(false);

        Interactive.Add(_capsuleHost);
        ctx.Router.BarSolidChanged += SetSolid;
        Rebuild();
    }

    private static FrameworkElement Brand()
    {
        StackPanel panel = new() { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
        Grid mark = new() { Width = 30, Height = 30 };
        Border rounded = new() { Width = 24, Height = 24, CornerRadius = new CornerRadius(5.5), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // When the icon file is missing, the rounded square is left empty and only the text shows.
        string iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon-128.png");
        if (File.Exists(iconPath))
            rounded.Child = new Microsoft.UI.Xaml.Controls.Image { Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(iconPath)) { DecodePixelWidth = 72 }, Stretch = Stretch.UniformToFill };
        mark.Children.Add(rounded);
        panel.Children.Add(mark);
        TextBlock text = StoreFonts.Label("TallaRia", 17, StoreFonts.Bold, StoreTheme.Text, -0.2, align: TextAlignment.Center);
        text.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(text);
        return panel;
    }

    public void Update(UiState s)
    {
        // An empty screen list counts as 1, so the label never reads zero screens.
        int screens = Math.Max(1, s.Screens.Count);
        // Only the screens pill depends on the count, so an unchanged count skips the rebuild.
        if (screens == _screens) return;
        _screens = screens;
        Rebuild();
    }

    public void SetRoute(StoreRoute route)
    {
        _route = route;
        foreach (var (s, (_, label)) in _tabButtons)
        {
            // A route whose NavSection is null matches no tab, so every label takes the inactive
            // style.
            bool active = route.NavSection == s;
            StoreFonts.Style(label, 13, active ? StoreFonts.Semibold : StoreFonts.Medium);
            label.Foreground = StoreTheme.Brush(active ? StoreTheme.Ink : StoreTheme.NavText);
        }
        // Slides only if the pill was already showing under a section; otherwise it jumps.
        PlacePill(animate: true);
        Rebuild();
    }

    private void SetSolid(bool solid)
    {
        _solid = solid;
        Animate(_fade, solid ? 1 : 0);
        // The ring dims from 12% to 10% white alpha while solid.
        _capsule.BorderBrush = StoreTheme.Brush(StoreTheme.White(solid ? 0.10 : 0.12));
        if (_capsuleGlass.Children[0] is Border glass)
            glass.Background = StoreTheme.Material(solid ? StoreTheme.GlassFillSolid : StoreTheme.GlassFill);
        StoreShadow.Set(_capsuleHost, StoreTheme.Black(solid ? 0 : CapsuleShadow),
            radius: 15, y: 8);
        // Trailing buttons take their material tint when they are created, so they must be
        // recreated after the tint changes.
        Rebuild();
    }

    /// <summary>Eases an element's opacity to the given value.</summary>
    private static void Animate(UIElement e, double to, int ms = 200)
    {
        // The animation has no From, so it starts at the current opacity; flipping solid in the
        // middle of a fade reverses it smoothly.
        DoubleAnimation opacity = new()
        {
            To = to,
            Duration = TimeSpan.FromMilliseconds(ms),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        Storyboard.SetTarget(opacity, e);
        Storyboard.SetTargetProperty(opacity, "Opacity");
        Storyboard sb = new();
        sb.Children.Add(opacity);
        sb.Begin();
    }

    /// <summary>Seats the pill behind the active tab, sliding between tabs.</summary>
    private void PlacePill(bool animate)
    {
        StoreSection? at = _route.NavSection;
        if (at is null) { _pill.Visibility = Visibility.Collapsed; _pillAt = null; return; }
        PlainButton tab = _tabButtons[at.Value].Tab;
        if (tab.ActualWidth <= 0) return; // not laid out yet; the next pass re-places it
        // Left edge of the active tab relative to the tab row, used directly as the pill's X.
        double x = tab.TransformToVisual(_tabs).TransformPoint(new Windows.Foundation.Point(0, 0)).X;
        // Same section, with width and offset both within half a pixel, means the pill is already
        // seated; this keeps repeated layout passes from restarting the placement.
        if (_pillAt == at && Math.Abs(_pill.Width - tab.ActualWidth) < 0.5 && Math.Abs(_pillMove.X - x) < 0.5)
            return;
        // A slide needs animation requested, a previous section and a visible pill; for example,
        // moving from a route with no tab to Home makes the pill appear in place without sliding.
        bool slide = animate && _pillAt is not null && _pill.Visibility == Visibility.Visible;
        _pillAt = at;
        _pill.Visibility = Visibility.Visible;
        if (!slide)
        {
            _pillMove.X = x;
            _pill.Width = tab.ActualWidth;
            return;
        }
        Storyboard storyboard = new();
        DoubleAnimation moveX = new()
        {
            To = x,
            Duration = TimeSpan.FromMilliseconds(280),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
        };
        Storyboard.SetTarget(moveX, _pillMove);
        Storyboard.SetTargetProperty(moveX, "X");
        // Width is not a render property, so EnableDependentAnimation is needed for this animation
        // to run at all.
        DoubleAnimation width = new()
        {
            To = tab.ActualWidth,
            Duration = TimeSpan.FromMilliseconds(280),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
            EnableDependentAnimation = true,
        };
        Storyboard.SetTarget(width, _pill);
        Storyboard.SetTargetProperty(width, "Width");
        storyboard.Children.Add(moveX);
        storyboard.Children.Add(width);
        // A held end value would override the jumps of later placements, so once the slide ends
        // its values become the pill's own and the storyboard lets go.
        storyboard.Completed += (_, _) => { _pillMove.X = x; _pill.Width = width.To!.Value; storyboard.Stop(); };
        storyboard.Begin();
    }

    private void Rebuild()
    {
        // Old buttons are removed from Interactive before the row is cleared, so the list does not
        // keep stale elements.
        foreach (FrameworkElement old in _right.Children.OfType<FrameworkElement>())
            Interactive.Remove(old);
        _right.Children.Clear();

        // Tint for the glass buttons: the solid fill while the bar is solid, the lighter glass
        // fill otherwise.
        Color materialTint = _solid ? StoreTheme.GlassFillSolid : StoreTheme.GlassFill;
        // The search button appears only on Home; it clears any pending search text before going
        // to Explore.
        if (_route.Section == StoreSection.Home)
            _right.Children.Add(StoreButtons.RoundGlass(StoreIcon.Search, L.S("store.search"),
                () => { _ctx.Router.PendingSearch = ""; _ctx.Router.Go(StoreRoute.Explore); }, 42,
                stroke: 2, fill: materialTint));

        // On the screens page the screens button becomes a solid pill with
        // an icon and the screen count.
        if (_route.Section == StoreSection.Screens)
        {
            StackPanel pill = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            pill.Children.Add(StoreIcons.View(StoreIcon.Screens, 16, 1.8, StoreTheme.Ink));
            // A count of 1 uses the singular text; a count of 3 formats the plural text with 3.
            TextBlock label = StoreFonts.Label(
                _screens == 1 ? L.S("store.screens.one") : L.F("store.screens.many", _screens),
                13, StoreFonts.Bold, StoreTheme.Ink, align: TextAlignment.Center);
            label.VerticalAlignment = VerticalAlignment.Center;
            pill.Children.Add(label);
            Border compact = new()
            {
                Height = 42, Padding = new Thickness(16, 0, 16, 0),
                CornerRadius = new CornerRadius(21), Background = StoreTheme.Brush(StoreTheme.Text),
                Child = pill,
            };
            // Tapping the pill while already on the screens page still routes to Screens.
            _right.Children.Add(new PlainButton(compact, () => _ctx.Router.Go(StoreRoute.Screens)));
        }
        else
            _right.Children.Add(StoreButtons.RoundGlass(StoreIcon.Screens, L.S("store.screens.title"),
                () => _ctx.Router.Go(StoreRoute.Screens), 42, stroke: 1.8, fill: materialTint));
        // The gold premium button is added on every route.
        _right.Children.Add(StoreButtons.Gold(StoreRoute.Title(StoreSection.Premium),
            () => _ctx.Router.Go(StoreRoute.Premium), 42));
        // On settings routes the gear is drawn active with a slightly heavier stroke, 1.9 instead
        // of 1.8.
        _right.Children.Add(StoreButtons.RoundGlass(StoreIcon.Gear, L.S("settings.title"),
            () => _ctx.Router.Go(StoreRoute.Settings(SettingsSection.General)), 42,
            stroke: _route.IsSettings ? 1.9 : 1.8, fill: materialTint,
            active: _route.IsSettings));

        foreach (FrameworkElement now in _right.Children.OfType<FrameworkElement>())
            Interactive.Add(now);
        // Raised after Interactive has been refilled, so listeners see the final set of elements
        // that take pointer input.
        Changed?.Invoke();
    }
}
