namespace Cyvevio.App.UI.Store;

///<summary>A store page address: section plus optional argument (settings
/// section or item id), with sidebar/top-bar helpers and string parsing.</summary>
internal sealed record StoreRoute(StoreSection Section, string? Arg = null)
{
    public static readonly StoreRoute Home = new(StoreSection.Home);
    public static readonly StoreRoute Explore = new(StoreSection.Explore);
    public static readonly StoreRoute Library = new(StoreSection.Library);
    public static readonly StoreRoute Images = new(StoreSection.Images);
    public static readonly StoreRoute Screens = new(StoreSection.Screens);
    public static readonly StoreRoute Premium = new(StoreSection.Premium);
    /// <summary>
    /// Only these four are sidebar sections; Screens and Premium are excluded and go through the
    /// overlay-style history rule in Go.
    /// </summary>
    public static readonly StoreSection[] Sections = [StoreSection.Home, StoreSection.Explore, StoreSection.Library, StoreSection.Images];

    // settings:<section> -- the settings page picks its starting section.
    public static StoreRoute Settings(SettingsSection section = SettingsSection.General) =>
        new(StoreSection.Settings, section.ToString());
    public static StoreRoute Wallpaper(string id) => new(StoreSection.Wallpaper, id);
    public static StoreRoute Record(string id) => new(StoreSection.Record, id);

    public bool IsSection => Sections.Contains(Section);
    public bool IsSettings => Section == StoreSection.Settings;
    public SettingsSection SettingsSection =>
        Enum.TryParse<SettingsSection>(Arg, out var s) ? s : SettingsSection.General;

    public StoreSection? NavSection => Section switch
    {
        StoreSection.Home or StoreSection.Explore or StoreSection.Library or StoreSection.Images => Section,
        StoreSection.Record => StoreSection.Explore,
        StoreSection.Wallpaper => StoreSection.Library,
        _ => null,
    };

    public bool ShowsTopBar => Section is not (StoreSection.Premium or StoreSection.Wallpaper or StoreSection.Record);

    public static string Title(StoreSection s) => s switch
    {
        StoreSection.Home => L.S("store.nav.home"),
        StoreSection.Explore => L.S("store.nav.explore"),
        StoreSection.Library => L.S("store.nav.library"),
        StoreSection.Images => L.S("images.title"),
        StoreSection.Screens => L.S("store.screens.title"),
        StoreSection.Premium => System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(L.S("badge.premium").ToLowerInvariant()),
        StoreSection.Settings => L.S("settings.title"),
        _ => "",
    };

    public static StoreRoute? Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Splits only at the first colon, so an item id may itself contain colons.
        var p = value.Split(':', 2);
        var arg = p.Length > 1 ? p[1] : null;
        return p[0].ToLowerInvariant() switch
        {
            "home" => Home,
            "explore" or "catalog" => Explore,
            "library" or "installed" => Library,
            "images" => Images,
            "screens" => Screens,
            "premium" => Premium,
            "settings" => Settings(Enum.TryParse<SettingsSection>(arg, true, out var s) ? s : SettingsSection.General),
            "wallpaper" when arg is not null => Wallpaper(arg),
            "record" when arg is not null => Record(arg),
            _ => null,
        };
    }
}

///<summary>Main-area sub-route + history stack + bar helpers -- see StoreRoute above.</summary>
internal sealed class StoreRouter
{
    StoreRoute _route = StoreRoute.Home;
    bool _barSolid;
    public StoreRoute Route { get => _route; private set => _route = value; }
    readonly List<StoreRoute> _history = [];

    public IReadOnlyList<StoreRoute> History => _history;
    // Cross-page search handoff.
    public string? PendingSearch { get; set; }

    public event Action<StoreRoute, StoreRoute>? Changed;
    public event Action<bool>? BarSolidChanged;
    // Sticky top bar goes solid once a page scrolls (see
    // StorePageBase.TrackScroll); Go and Back reset it.
    public bool BarSolid
    {
        get => _barSolid;
        set
        {
            if (_barSolid == value) return;
            _barSolid = value;
            BarSolidChanged?.Invoke(value);
        }
    }

    // Where the user left the explore list; going to the explore section
    // through Go clears it.
    public ExploreMemory? ExploreMemory { get; set; }

    public bool CanGoBack => _history.Count > 0;

    // Navigate: other routes push to a history stack for Back; sidebar
    // section changes reset it.
    public void Go(StoreRoute route)
    {
        // Records compare by value, so returning to the current route does nothing and adds no
        // history.
        if (route == Route) return;
        // Each navigation starts with a transparent bar; the new page's scroller makes it solid
        // again.
        BarSolid = false;
        if (route.IsSection && route.Section == StoreSection.Explore) ExploreMemory = null;
        if (route.IsSection) _history.Clear();
        // Screens, Premium and settings open over the page they came from.
        else if (route.Section is StoreSection.Screens or StoreSection.Premium || route.IsSettings)
        {
            // Reached from a top-bar page: the stack becomes just that
            // page, so Back returns to it.
            if (Route.ShowsTopBar) { _history.Clear(); _history.Add(Route); }
        }
        else _history.Add(Route);
        var old = Route;
        Route = route;
        Changed?.Invoke(old, route);
    }

    // Pop one level; an empty stack goes home.
    public void Back()
    {
        var old = Route;
        // Back on an empty stack still goes Home and raises Changed, even when already Home.
        if (_history.Count == 0) Route = StoreRoute.Home;
        else
        {
            Route = _history[^1];
            _history.RemoveAt(_history.Count - 1);
        }
        BarSolid = false;
        // Changed fires after Route is updated, so handlers read the new route.
        Changed?.Invoke(old, Route);
    }

    // Record a route change made elsewhere without touching the history
    // or raising Changed.
    public void Note(StoreRoute route) => Route = route;
    // Jump to a route with an empty history; raises Changed like a
    // normal navigation.
    public void Reset(StoreRoute route)
    {
        _history.Clear();
        var old = Route;
        Route = route;
        Changed?.Invoke(old, route);
    }
}

///<summary>ExplorePage state worth keeping across navigation: where the user
/// left the list (term/kind/category filters, "Free" toggle, sort order) and
/// how far they'd scrolled it.</summary>
internal sealed record ExploreMemory(double Offset, string Term, ExplorePage.Kind Kind, Cyvevio.Core.Catalog.CatalogCategory? Category, bool FreeOnly, Cyvevio.Core.Catalog.CatalogSort Order = default);
