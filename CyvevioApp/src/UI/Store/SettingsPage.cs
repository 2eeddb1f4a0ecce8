/*
 * Builds the settings tab: a sidebar of sections with a search box on the left, and the chosen
 * section's controls on the right. Each state reaches the page through Update, which rebuilds the
 * right-hand panel only when the section's Signature string changes. Otherwise Update runs the
 * small updaters that the last build registered in _live. Selecting a section clears the signature
 * so the next Update rebuilds, and typing in the search box filters the sidebar and may jump to
 * the first section with matching rows. While the energy section is visible, a one-second timer
 * samples this process's CPU and memory into that section's gauges; setting changes go out through
 * Ctx.Actions and return as a new state through Update.
 */
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Cyvevio.Core;
using Cyvevio.Core.Power;
using Windows.UI;

namespace Cyvevio.App.UI.Store;

/// <summary>The Settings tab.</summary>
sealed class SettingsPage : StorePageBase
{
    /// <summary>
    /// Shared color for the search icon, the clear glyph's dot and the nested search-result rows.
    /// </summary>
    static readonly Color Small = Color.FromArgb(0xFF, 0xAE, 0xB3, 0xBC);
    /// <summary>
    /// Every section in enum declaration order; this order sets the sidebar order and decides which
    /// section a search jumps to first.
    /// </summary>
    static readonly SettingsSection[] All = Enum.GetValues<SettingsSection>();

    /// <summary>The section the previous incarnation of this page was on, kept for five
    /// seconds. A language change rebuilds the window but the page object is new, so
    /// keeping the navigation's job here as well keeps the user where they were.</summary>
    static (SettingsSection, DateTime)? _reopenOn;
    /// <summary>
    /// Null once five seconds have passed since _reopenOn was set, or when it never was, so a stale
    /// value cannot pull a later visit away from its route's section.
    /// </summary>
    static SettingsSection? ReopenOn =>
        _reopenOn is var (section, at) && DateTime.UtcNow - at < TimeSpan.FromSeconds(5)
            ? section : null;

    /// <summary>
    /// The section whose controls fill the content panel and whose sidebar button is drawn as
    /// active.
    /// </summary>
    SettingsSection _section;
    /// <summary>
    /// The raw search text as last typed; BuildSidebar trims it to decide whether a search is in
    /// progress.
    /// </summary>
    string _query = "";
    readonly TextBox _search;
    /// <summary>
    /// Collapsed while the search box is empty; clicking it empties the box, which fires
    /// TextChanged and so runs Search again.
    /// </summary>
    readonly PlainButton _clear;
    readonly StackPanel _sidebar = new() { Spacing = 2 };
    /// <summary>
    /// Holds the section buttons and, during a search, the matching rows under them; BuildSidebar
    /// clears and refills it every time.
    /// </summary>
    readonly StackPanel _list = new() { Spacing = 2 };
    /// <summary>
    /// The right-hand column; Select scrolls it back to the top whenever the section changes.
    /// </summary>
    readonly ScrollViewer _scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
        HorizontalScrollMode = ScrollMode.Disabled };
    readonly StackPanel _content = new() { Spacing = 20, Padding = new Thickness(0, 6, 0, 40) };
    /// <summary>
    /// Key of the state the content was last built from; null means the next Update must rebuild
    /// whatever the state holds.
    /// </summary>
    string? _signature;
    /// <summary>
    /// Updaters registered by the current build that patch its controls in place on every Update;
    /// Rebuild clears them before building, so none outlive their controls.
    /// </summary>
    readonly List<Action<UiState>> _live = [];
    /// <summary>
    /// Created on the first visit to the license section and reused afterwards, so the same card
    /// object is put back on each rebuild.
    /// </summary>
    LicenseCardView? _license;
    DispatcherTimer? _usageTimer;
    /// <summary>
    /// Set by Energy to write a (CPU percent, working-set bytes) sample into its gauges; a null
    /// part shows as a dash.
    /// </summary>
    Action<(double? cpu, long? memory)>? _usageSample;
    /// <summary>
    /// CPU time and wall-clock time of the previous sample, the baseline that the next sample's CPU
    /// share is measured against.
    /// </summary>
    TimeSpan _lastCpu;
    DateTime _lastAt;
    /// <summary>
    /// Cleared by Hidden so that a rebuild of the energy section while the tab is hidden does not
    /// start the timer.
    /// </summary>
    bool _visible = true;

    public SettingsPage(StoreContext ctx, StoreRoute route) : base(ctx, route)
    {
        // A section remembered from a just-replaced page takes precedence over the route's
        // section.
        _section = ReopenOn ?? route.SettingsSection;

        // Two columns: a fixed 236-wide sidebar and the content, which takes the remaining width.
        var layout = new Grid { Margin = new Thickness(StoreTheme.ContentMargin, 122, StoreTheme.ContentMargin, 0), ColumnSpacing = StoreTheme.Gutter };
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(236) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The sidebar scrolls on its own: at 150% a long list runs off the bottom.
        var title = StoreFonts.Label(L.S("settings.title"), 30, StoreFonts.Heavy,
            StoreTheme.Text, tracking: -0.6, align: TextAlignment.Left);
        title.Margin = new Thickness(10, 0, 0, 14);
        _sidebar.Children.Add(title);

        var searchIcon = StoreIcons.View(StoreIcon.Search, 14, 2, Small);
        searchIcon.VerticalAlignment = VerticalAlignment.Center;
        (var glass, _search) = SettingsKit.GlassField(L.S("store.settings.search"), 36, 13, 12, searchIcon);
        // Its click only empties the text; the TextChanged handler below does the rest.
        _clear = new PlainButton(ClearGlyph(), () => _search.Text = "", L.S("store.settings.search.clear"))
        { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
          Margin = new Thickness(0, 0, 10, 0), Visibility = Visibility.Collapsed };

        // The clear button shares the field's grid cell, aligned right, so it sits over the
        // field's right end; the box's 18-wide right margin keeps typed text from running under
        // it.
        var searchBox = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        searchBox.Children.Add(glass);
        searchBox.Children.Add(_clear);
        _search.Margin = new Thickness(0, 0, 18, 0);
        // Every change to the text runs the search again, including the programmatic clears from
        // the button and from Escape.
        _search.TextChanged += (_, _) => Search(_search.Text);
        _search.KeyDown += (_, e) =>
        {
            // Escape is taken only when there is text to clear, so on an empty box the key stays
            // unhandled and can reach other listeners.
            if (e.Key == Windows.System.VirtualKey.Escape && _search.Text.Length > 0)
            {
                e.Handled = true;
                _search.Text = "";
            }
        };
        _sidebar.Children.Add(searchBox);
        _sidebar.Children.Add(_list);
        layout.Children.Add(new ScrollViewer { Content = _sidebar, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden });
        _scroll.Content = _content;
        Grid.SetColumn(_scroll, 1);
        layout.Children.Add(_scroll);
        Children.Add(layout);

        // The sidebar is built before the first Update so the section buttons show even with no
        // state yet; without a state the content panel stays empty until Update is first called.
        BuildSidebar();
        if (ctx.State is { } initial)
            Update(initial);
    }

    /// <summary>A close cross on a filled dot, for clearing the search box.</summary>
    static FrameworkElement ClearGlyph()
    {
        // The dot and the cross share one 16-by-16 cell, so the cross is drawn centered over the
        // filled dot.
        var glyph = new Grid { Width = 16, Height = 16 };
        glyph.Children.Add(new Ellipse { Fill = StoreTheme.Brush(Small) });
        var cross = StoreIcons.View(StoreIcon.Close, 9, 3, StoreTheme.Rgb(0x2A, 0x2C, 0x31));
        cross.HorizontalAlignment = HorizontalAlignment.Center;
        cross.VerticalAlignment = VerticalAlignment.Center;
        glyph.Children.Add(cross);
        return glyph;
    }

    public override void Shown(StoreRoute route)
    {
        base.Shown(route);
        _visible = true;
        // The route may ask for a different section each time the tab is shown; a section
        // remembered from a replaced page still wins here.
        var wanted = ReopenOn ?? route.SettingsSection;
        if (wanted != _section)
        {
            // Select rebuilds through Update, and a rebuilt energy section starts its own
            // sampling, so the return skips the StartUsage below.
            Select(wanted);
            return;
        }
        // Showing the tab again on the same section does not rebuild, so the timer that Hidden
        // stopped is restarted here.
        if (_section == SettingsSection.Energy)
            StartUsage();
    }

    public override void Hidden()
    {
        _visible = false;
        // Sampling stops as soon as the tab is hidden, whatever section is selected.
        StopUsage();
    }

    public override void Update(UiState state)
    {
        // Only the signature decides a rebuild; a state that differs in fields the signature
        // leaves out keeps the current controls.
        var key = Signature(state);
        if (key != _signature)
        {
            _signature = key;
            Rebuild(state);
        }
        // The updaters run after a rebuild too, so a freshly built section is filled with the same
        // values an in-place update would write.
        foreach (var live in _live)
            live(state);
        // The card is updated on every state even after leaving the license section, because it is
        // kept for later visits.
        _license?.Update(state);
    }

    void Select(SettingsSection s)
    {
        // Selecting the section already showing does nothing once it has been built; with a null
        // signature the method goes on and builds it.
        if (s == _section && _signature is not null)
            return;
        _section = s;
        // Clearing the signature forces the next Update to rebuild even if the new section's key
        // happens to equal the old one's.
        _signature = null;
        // The section is written back to the router only while its current route is a settings
        // route.
        if (Ctx.Router.Route.IsSettings)
            Ctx.Router.Note(StoreRoute.Settings(s));
        // The sidebar is rebuilt so the filled plate moves to the new section.
        BuildSidebar();
        // Scrolls the content back to the top with animation disabled, so a new section never
        // opens part way down.
        _scroll.ChangeView(null, 0, null, true);
        // Without a state the new section stays empty until the next Update arrives.
        if (Ctx.State is { } state)
            Update(state);
    }

    /// <summary>
    /// Any section not named in the switch, About included, gets the about title.
    /// </summary>
    static string Title(SettingsSection s) => L.S(s switch
    {
        SettingsSection.General => "store.settings.general",
        SettingsSection.Energy => "store.settings.energy",
        SettingsSection.Music => "store.settings.music",
        SettingsSection.Automation => "store.settings.automation",
        SettingsSection.LockScreen => "store.settings.lockScreen",
        SettingsSection.Language => "store.settings.language",
        SettingsSection.Storage => "store.settings.storage",
        SettingsSection.License => "store.settings.license",
        _ => "store.settings.about",
    });

    /// <summary>
    /// The fallback's empty glyph is not drawn for About, because SectionButton gives that section
    /// the app icon instead.
    /// </summary>
    static (Color, string) Look(SettingsSection s) => s switch
    {
        SettingsSection.General => (StoreTheme.Rgb(0x8E, 0x8E, 0x93), "\uE713"),
        SettingsSection.Energy => (StoreTheme.Rgb(0x34, 0xC7, 0x59), "\uEBAA"),
        SettingsSection.Music => (StoreTheme.Rgb(0xFF, 0x37, 0x5F), "\uEC4F"),
        SettingsSection.Automation => (StoreTheme.Rgb(0x5E, 0x5C, 0xE6), "\uE823"),
        SettingsSection.LockScreen => (StoreTheme.Rgb(0x0A, 0x84, 0xFF), "\uE72E"),
        SettingsSection.Language => (StoreTheme.Rgb(0xFF, 0x9F, 0x0A), "\uE774"),
        SettingsSection.Storage => (StoreTheme.Rgb(0x63, 0x63, 0x66), "\uEDA2"),
        SettingsSection.License => (StoreTheme.GoldDark, "\uE735"),
        _ => (StoreTheme.Rgb(0, 0, 0), ""),
    };

    /// <summary>What each section can be searched by, in the words its rows use.</summary>
    static (string Name, string? Detail)[] SearchRows(SettingsSection s)
    {
        (string Name, string? Detail)[] rows = s switch
        {
            SettingsSection.General => [
                ("win.menu.launchAtStartup", null),
                ("win.matchDesktop", "win.matchDesktop.help"),
                ("win.settings.desktopMenu", "win.settings.desktopMenu.help"),
                ("win.settings.shareUsage", "win.settings.shareUsage.help"),
                ("settings.general.welcome", "settings.general.showWelcome"),
            ],
            SettingsSection.Energy => [
                ("store.settings.battery.title", "store.settings.battery.detail"),
                ("store.settings.occlusion.title", "store.settings.occlusion.detail"),
                ("store.settings.cpu", "store.settings.memory"),
            ],
            SettingsSection.Music => [
                ("settings.audio.toggle", "win.audio.toggle.help"),
                ("settings.audio.sensitivity", null),
                ("settings.audio.status", "win.audio.note"),
            ],
            SettingsSection.Automation => [
                ("settings.rotation.toggle", "settings.rotation.note"),
                ("settings.rotation.favoritesOnly", "settings.rotation.favoritesFew"),
                ("settings.schedule.toggle", "settings.schedule"),
            ],
            SettingsSection.LockScreen => [
                ("win.lockscreen.use", "win.lockscreen.use.help"),
                ("win.screensaver.toggle", "win.screensaver.help"),
            ],
            SettingsSection.Language => [("settings.language", null)],
            SettingsSection.Storage => [
                ("images.title", "images.privacy"),
                ("settings.storage.wipe", "settings.storage.wipe.help"),
            ],
            SettingsSection.License => [
                ("settings.premium.licenseCode", "settings.premium.activate"),
                ("win.premium.deactivate", null),
            ],
            _ => [
                ("settings.about.version", null),
                ("settings.about.device", null),
                ("settings.about.feedback", "settings.about.feedback.body"),
                ("win.menu.logs", null),
            ],
        };
        // Keys are looked up in the current language on every call, so search follows a language
        // change; a null detail stays null and never matches.
        return [.. rows.Select(k => (L.S(k.Name), k.Detail is null ? null : L.S(k.Detail)))];
    }

    /// <summary>The text a section answers to: its own name, and everything on it.</summary>
    internal static List<string> Matches(SettingsSection s, string query)
    {
        // A query that is empty or only whitespace matches nothing; Search and BuildSidebar then
        // treat it as no search at all.
        var q = Fold(query.Trim());
        if (q.Length == 0)
            return [];
        var rows = SearchRows(s);
        // Both sides are folded, so matching ignores case and the listed accents and compares the
        // folded text ordinally.
        bool Match(string? text) => text is not null && Fold(text).Contains(q, StringComparison.Ordinal);
        // A section's own name takes its whole page.
        return Match(Title(s))
            ? [.. rows.Select(r => r.Name)]
            : [.. rows.Where(r => Match(r.Name) || Match(r.Detail)).Select(r => r.Name)];
    }

    /// <summary>Lowercased and unaccented, so "geral" still finds Geral.</summary>
    static string Fold(string s)
    {
        // Each accented letter is replaced by the letter at the same index in Plain, so the two
        // strings must stay the same length and in step: "Música" becomes "musica".
        const string Accented = "áàâãäåéèêëíìîïóòôõöúùûüçñ";
        const string Plain = "aaaaaaeeeeiiiiooooouuuucn";
        // Lowercasing first turns capital accented letters such as "É" into "é", which the table
        // then finds.
        var chars = s.ToLowerInvariant().ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            var j = Accented.IndexOf(chars[i]);
            if (j >= 0)
                chars[i] = Plain[j];
        }
        return new string(chars);
    }

    void Search(string query)
    {
        _query = query;
        // The clear button tracks the untrimmed text, so it shows even for spaces alone.
        _clear.Visibility = query.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Jump to the first section that answers, so the results appear without a
        // click between the box and them.
        if (Matches(_section, query).Count == 0)
        {
            // FirstOrDefault returns the enum's default value when no section matches, so the
            // count is tested again before jumping instead of trusting that result.
            var first = All.FirstOrDefault(s => Matches(s, query).Count > 0);
            if (Matches(first, query).Count > 0)
            {
                // Select rebuilds the sidebar itself, hence the early return.
                Select(first);
                return;
            }
        }
        // Reached when the current section already matches or nothing matches anywhere; the
        // sidebar is redrawn either way to show the hits or the no-results line.
        BuildSidebar();
    }

    void BuildSidebar()
    {
        _list.Children.Clear();
        // Whitespace alone does not count as a search, so the full sidebar stays.
        var searching = _query.Trim().Length > 0;
        // Outside a search every section is kept along with its empty hit list; during one, only
        // sections with at least one matching row are kept.
        var hits = All.Select(s => (Section: s, Items: Matches(s, _query)))
            .Where(h => !searching || h.Items.Count > 0).ToList();
        // A search that matches nowhere replaces the whole list with one muted line and no section
        // buttons.
        if (searching && hits.Count == 0)
        {
            var none = StoreFonts.Label(L.S("store.settings.search.none"), 13,
                StoreFonts.Regular, StoreTheme.Muted, align: TextAlignment.Left);
            none.Margin = new Thickness(10, 4, 10, 0);
            _list.Children.Add(none);
            return;
        }
        foreach (var (s, items) in hits)
        {
            _list.Children.Add(SectionButton(s));
            // The rows that matched, under the section they are on.
            if (!searching)
                continue;
            foreach (var item in items)
            {
                // The 49 left padding indents the row past the section's icon tile, and the
                // transparent background makes the whole padded area respond to the pointer, not
                // just the text.
                var nested = new Border
                {
                    Padding = new Thickness(49, 4, 10, 4),
                    Background = StoreTheme.Brush(StoreTheme.Rgba(0, 0, 0, 0)),
                    Child = StoreFonts.Label(item, 12, StoreFonts.Regular, Small, align: TextAlignment.Left),
                };
                // Captures this row's section for its click, which selects that section.
                var section = s;
                _list.Children.Add(new PlainButton(nested, () => Select(section)) { HorizontalAlignment = HorizontalAlignment.Stretch });
            }
        }
    }

    PlainButton SectionButton(SettingsSection s)
    {
        // The active state is read once at build time; BuildSidebar runs again on every selection
        // to redraw it.
        var active = s == _section;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 11 };
        if (s == SettingsSection.About)
            // The section about the app leads with its picture; the gold star is the
            // premium section's.
            row.Children.Add(PremiumPage.AppIcon(28, 8));
        else
        {
            var (color, glyph) = Look(s);
            row.Children.Add(new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(8),
                Background = s == SettingsSection.License ? StoreTheme.Gold() : StoreTheme.Brush(color),
                Child = new FontIcon { Glyph = glyph, FontSize = 14,
                    Foreground = StoreTheme.Brush(s == SettingsSection.License ? StoreTheme.GoldInk : Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF)),
                    FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets") } });
        }
        // The active section's label is semibold and brighter than the others.
        var label = StoreFonts.Label(Title(s), 14, active ? StoreFonts.Semibold : StoreFonts.Regular,
            active ? StoreTheme.Rgb(0xFF, 0xFF, 0xFF) : StoreTheme.Rgb(0xE3, 0xE6, 0xEB),
            align: TextAlignment.Left);
        label.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(label);
        // The plate is filled when its section is the one showing, and lit only while
        // the cursor is over it otherwise.
        var plate = new Border { Padding = new Thickness(10, 8, 10, 8), CornerRadius = new CornerRadius(12),
            Background = StoreTheme.Brush(active ? StoreTheme.White(0.09) : StoreTheme.Rgba(0, 0, 0, 0)), Child = row };
        var button = new PlainButton(plate, () => Select(s)) { HorizontalAlignment = HorizontalAlignment.Stretch };
        // The button is named by its section title for assistive technology, because its visible
        // content is an icon and a label inside a plate.
        AutomationProperties.SetName(button, Title(s));
        // Hover handlers go only on inactive buttons; on the active one, the exit handler would
        // reset its filled plate to transparent.
        if (!active)
        {
            button.PointerEntered += (_, _) => plate.Background = StoreTheme.Brush(StoreTheme.White(0.05));
            button.PointerExited += (_, _) => plate.Background = StoreTheme.Brush(StoreTheme.Rgba(0, 0, 0, 0));
        }
        return button;
    }

    /// <summary>
    /// A key built from only the state fields the current section's layout depends on; a change in
    /// it makes Update rebuild, and fields left out reach the controls only through the live
    /// updaters. Energy's key holds only the battery choice, because its figures are live. The
    /// automation key lists every schedule entry and every wallpaper's id and title, since the rows
    /// and each row's wallpaper menu are drawn from them. The license key never changes, so that
    /// section is built once per visit and its card is refreshed by _license.Update instead.
    /// </summary>
    string Signature(UiState s) => _section switch
    {
        SettingsSection.General => $"g|{s.StartWithWindows}|{s.MatchDesktop}|{s.MatchDesktopBlocked}|{s.ShareUsageCount}|{s.DesktopMenu}",
        SettingsSection.Energy => $"e|{s.Battery}",
        SettingsSection.Music => $"m|{s.ReactToMusic}",
        SettingsSection.Automation => $"a|{s.Premium.IsPremium}|{s.RotationEnabled}|{s.RotationMinutes}|{s.RotationFavoritesOnly}|{s.StarredCount}|{s.ScheduleEnabled}|{s.Screens.Count}|"
            + string.Join(",", s.Schedule.Select(e => $"{e.Id}:{e.Hour}:{e.Minute}:{e.WallpaperId}")) + "|"
            + string.Join(",", s.Wallpapers.Select(w => w.Id + w.Title)),
        SettingsSection.LockScreen => $"l|{s.Premium.IsPremium}|{s.ScreenSaver}|{s.ScreenSaverMinutes}|{s.Screens.FirstOrDefault()?.Shows}",
        SettingsSection.Language => $"lang|{s.Language}",
        SettingsSection.Storage => $"s|{s.Images?.Count ?? 0}",
        SettingsSection.License => "lic",
        _ => $"about|{s.Version}|{s.Premium.DeviceId}|{s.Premium.KeyKind}|{s.LogSend}",
    };

    void Rebuild(UiState s)
    {
        _live.Clear();
        _content.Children.Clear();
        // Sampling stops before every build; only the energy builder restarts it, so leaving that
        // section leaves the timer stopped.
        StopUsage();
        switch (_section)
        {
            case SettingsSection.General: General(s); break;
            case SettingsSection.Energy: Energy(s); break;
            case SettingsSection.Music: Music(s); break;
            case SettingsSection.Automation: Automation(s); break;
            case SettingsSection.LockScreen: LockScreen(s); break;
            case SettingsSection.Language: LanguageSection(s); break;
            case SettingsSection.Storage: Storage(s); break;
            case SettingsSection.License:
                // The activation card is kept across rebuilds, so what was being typed
                // in it survives a rebuild for another setting.
                _license ??= new LicenseCardView(Ctx, () => Ctx.Router.Go(StoreRoute.Premium));
                // The same card is added back into the cleared content panel.
                _content.Children.Add(_license);
                break;
            default: About(s); break;
        }
    }

    void Add(UIElement e) => _content.Children.Add(e);

    /// <summary>A group of rows in one panel, hairline-separated.</summary>
    static FrameworkElement Group(string? title, params FrameworkElement?[] rows)
    {
        var section = new StackPanel { Spacing = 10 };
        if (title is not null)
        {
            // The heading is uppercased under the current culture, so letters change case by the
            // active language's rules.
            var heading = StoreFonts.Label(title.ToUpper(System.Globalization.CultureInfo.CurrentCulture), 12, StoreFonts.Bold,
                StoreTheme.Muted, tracking: 1, align: TextAlignment.Left);
            heading.Margin = new Thickness(4, 0, 0, 0);
            section.Children.Add(heading);
        }

        var stack = new StackPanel();
        // Null rows are dropped first, so a builder can pass an optional row as null, and the
        // dividers follow only the rows actually shown.
        var items = rows.Where(r => r is not null).Cast<FrameworkElement>().ToList();
        for (int i = 0; i < items.Count; i++)
        {
            var row = items[i];
            // Every row except the last gets a one-pixel divider laid over its bottom edge in a
            // shared grid cell, so the dividers add no height.
            if (i < items.Count - 1)
            {
                var divided = new Grid();
                divided.Children.Add(row);
                divided.Children.Add(new Border { Height = 1, Background = StoreTheme.Brush(StoreTheme.White(0.06)),
                    VerticalAlignment = VerticalAlignment.Bottom });
                stack.Children.Add(divided);
            }
            else
                stack.Children.Add(row);
        }

        // All rows sit on one rounded card, which Rim.Over is given together with an edge color
        // and the same corner radius.
        section.Children.Add(Rim.Over(new Border { CornerRadius = new CornerRadius(StoreTheme.CardRadius), Background = StoreTheme.Brush(StoreTheme.Card), Child = stack },
            StoreTheme.White(0.06), StoreTheme.CardRadius));
        return section;
    }

    /// <summary>One row: title, optional detail, and a trailing control.</summary>
    static FrameworkElement Row(string title, string? detail, UIElement trailing)
    {
        // The text column takes the remaining width and wraps, while the trailing control takes
        // only the width it needs.
        var row = new Grid { Padding = new Thickness(18, 15, 18, 15), ColumnSpacing = 14 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(SettingsKit.Wrap(title, 14, StoreTheme.Text, StoreFonts.Medium));
        if (detail is not null)
        {
            var note = SettingsKit.Wrap(detail, 12, StoreTheme.Muted);
            // The detail's line height is the shared 12-point line height plus 40% of the size,
            // minus 2, so LineHeight(12) + 2.8.
            note.LineHeight = StoreFonts.LineHeight(12) + 12 * 0.4 - 2;
            text.Children.Add(note);
        }
        row.Children.Add(text);

        // The trailing control is centred against the text, and a plain button without
        // a name of its own takes the row's title.
        if (trailing is FrameworkElement fe)
        {
            // Only a PlainButton whose accessible name is unset or empty takes the title; a name
            // set where the button was made is left alone.
            if (fe is PlainButton plainTrailing && string.IsNullOrEmpty(AutomationProperties.GetName(plainTrailing)))
                AutomationProperties.SetName(plainTrailing, title);
            fe.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(fe, 1);
            row.Children.Add(fe);
        }
        return row;
    }

    static TextBlock Note(string text)
    {
        var label = SettingsKit.Wrap(text, 12, StoreTheme.Muted);
        // Inset 4 on each side, matching the group heading's left margin above the card.
        label.Margin = new Thickness(4, 0, 4, 0);
        return label;
    }

    void General(UiState s)
    {
        // While matching is blocked and off, the match-desktop detail switches to the blocked
        // text, and that switch gets a third argument that is false only in this case. The welcome
        // row's click does nothing when the window does not implement IAppWindow.
        Add(Group(L.S("settings.general"),
            Row(L.S("win.menu.launchAtStartup"), null, SettingsKit.Switch(s.StartWithWindows, on => Ctx.Actions.SetStartWithWindows(on))),
            Row(L.S("win.matchDesktop"), L.S(s.MatchDesktopBlocked && !s.MatchDesktop ? "win.matchDesktop.blocked" : "win.matchDesktop.help"),
                SettingsKit.Switch(s.MatchDesktop, on => Ctx.Actions.SetMatchDesktop(on), s.MatchDesktop || !s.MatchDesktopBlocked)),
            Row(L.S("win.settings.shareUsage"), L.S("win.settings.shareUsage.help"),
                SettingsKit.Switch(s.ShareUsageCount, on => Ctx.Actions.SetShareUsage(on))),
            Row(L.S("win.settings.desktopMenu"), L.S("win.settings.desktopMenu.help"),
                SettingsKit.Switch(s.DesktopMenu, on => Ctx.Actions.SetDesktopMenu(on))),
            Row(L.S("settings.general.welcome"), null,
                SettingsKit.Panel(L.S("settings.general.showWelcome"),
                    () => (Ctx.Window as IAppWindow)?.ShowOnboarding(), height: 38))));
    }

    void Energy(UiState s)
    {
        var stats = new Grid { ColumnSpacing = 14 };
        // Three equal columns: the run status, CPU and memory.
        for (int i = 0; i < 3; i++)
            stats.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Only the first stat asks for a footer and only the other two ask for bars, so each
        // discard drops the part that stat lacks.
        var (now, nowValue, nowFooter, _) = Stat(L.S("store.settings.now"), footer: true);
        var (cpu, cpuValue, _, cpuBar) = Stat(L.S("store.settings.cpu"), bar: StoreTheme.Still);
        var (mem, memValue, _, memBar) = Stat(L.S("store.settings.memory"), bar: StoreTheme.Live);
        Grid.SetColumn(cpu, 1);
        Grid.SetColumn(mem, 2);
        stats.Children.Add(now);
        stats.Children.Add(cpu);
        stats.Children.Add(mem);
        Add(stats);

        _live.Add(st =>
        {
            // The run counts as paused when frozen or when the status text differs from the
            // localized running status, so any other status dims the footer.
            var paused = st.Frozen || st.Status != L.S("status.running");
            nowValue.Text = st.Frozen ? L.S("settings.energy.paused") : L.S("win.settings.energy.live");
            // The footer was requested above, so it is not null here.
            nowFooter!.Text = st.Status;
            nowFooter.Foreground = StoreTheme.Brush(paused ? StoreTheme.Muted : StoreTheme.Still);
        });
        _usageSample = u =>
        {
            // CPU share is written with one decimal in invariant form and then given the
            // language's separator: 12.34 reads "12.3%", or "12,3%" when the language code starts
            // with "pt".
            cpuValue.Text = u.cpu is { } c ? c.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture).Replace('.', DecimalSeparator) + "%" : "-";
            // The CPU bar is full at 20%: a 5% sample fills a quarter, anything from 20% up fills
            // it, and a missing sample empties it.
            cpuBar!(Math.Min(1, (u.cpu ?? 0) / 20));
            memValue.Text = u.memory is { } m ? Bytes(m) : "-";
            // The memory bar is full at 700,000,000 bytes: a 350,000,000-byte working set fills
            // half of it.
            memBar!(Math.Min(1, (u.memory ?? 0) / 700_000_000d));
        };
        // Sampling begins only if the page is visible and still on this section, which StartUsage
        // checks.
        StartUsage();

        Add(Group(L.S("store.settings.onBattery"),
            Row(L.S("store.settings.battery.title"), L.S("store.settings.battery.detail"),
                SettingsKit.Segmented(new[] { (BatteryBehavior.Full, L.S("settings.power.battery.full")), (BatteryBehavior.Throttle, L.S("settings.power.battery.throttle")),
                    (BatteryBehavior.Pause, L.S("store.settings.battery.pause")) }, s.Battery, b => Ctx.Actions.SetBattery(b))),
            Row(L.S("store.settings.occlusion.title"), L.S("store.settings.occlusion.detail"),
                StoreFonts.Label(L.S("store.settings.alwaysOn"), 12, StoreFonts.Regular, StoreTheme.Still, align: TextAlignment.Left))));
    }

    /// <summary>The decimal separator of the active language, so the gauge reads the way
    /// the rest of the app writes a number in it.</summary>
    static char DecimalSeparator
        => L.Language.StartsWith("pt", StringComparison.Ordinal) ? ',' : '.';

    /// <summary>A byte count in the nearest binary unit.</summary>
    static string Bytes(long b)
    {
        string[] units = ["bytes", "KB", "MB", "GB"];
        double value = b;
        int unit = 0;
        // Divides by 1024 until the value is under 1024 or GB is reached: 157,286,400 bytes
        // becomes 150 and reads "150.0 MB". Values shown in MB and above get one decimal, smaller
        // ones none, and a negative count stays in bytes.
        for (; value >= 1024 && unit < units.Length - 1; value /= 1024, unit++) { }
        return value.ToString(unit >= 2 ? "0.0" : "0", System.Globalization.CultureInfo.InvariantCulture).Replace('.', DecimalSeparator)

            + " " + units[unit];
    }

    /// <summary>A stat: a label and a large value, with an optional footer line and bar.</summary>
    (FrameworkElement Element, TextBlock Value, TextBlock? Footer, Action<double>? BarValue) Stat(string label, bool footer = false, Color? bar = null)
    {
        var stat = new StackPanel();
        stat.Children.Add(StoreFonts.Label(label, 12, StoreFonts.Regular, StoreTheme.Muted, align: TextAlignment.Left));
        // The value starts as a dash until the first update or sample writes it.
        var value = StoreFonts.Label("-", 24, StoreFonts.Bold, StoreTheme.Text, align: TextAlignment.Left);
        value.Margin = new Thickness(0, 4, 0, 0);
        stat.Children.Add(value);
        // The line under the figure, up to two lines long.
        TextBlock? foot = null;
        if (footer)
        {
            foot = StoreFonts.Label("", 12, StoreFonts.Regular, StoreTheme.Still, 0, 2, TextAlignment.Left);
            foot.Margin = new Thickness(0, 2, 0, 0);
            stat.Children.Add(foot);
        }
        Action<double>? barValue = null;
        if (bar is { } barColor)
        {
            // A progress bar: the track, then the value's share of it.
            var track = new Grid { Height = 4, Margin = new Thickness(0, 10, 0, 0) };
            track.Children.Add(new Border { CornerRadius = new CornerRadius(2), Background = StoreTheme.Brush(StoreTheme.White(0.10)) });
            var fill = new Border { CornerRadius = new CornerRadius(2), Background = StoreTheme.Brush(barColor), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
            track.Children.Add(fill);
            // share keeps the last value so SizeChanged can redraw the fill; before the first
            // layout ActualWidth is 0, and without this the first sample would leave the bar
            // empty.
            double share = 0;
            track.SizeChanged += (_, e) => fill.Width = e.NewSize.Width * share;
            barValue = v =>
            {
                share = v;
                // Takes a share from 0 to 1; both callers cap it at 1.
                fill.Width = track.ActualWidth * v;
            };
            stat.Children.Add(track);
        }
        var box = Rim.Over(new Border { Padding = new Thickness(18), CornerRadius = new CornerRadius(StoreTheme.CardRadius),
            Background = StoreTheme.Brush(StoreTheme.Card), Child = stat }, StoreTheme.White(0.06), StoreTheme.CardRadius);
        // Stretched so the three stat cards in the grid row share the tallest one's height.
        box.VerticalAlignment = VerticalAlignment.Stretch;
        return (box, value, foot, barValue);
    }

    /// <summary>Samples this process's CPU and memory once a second while the energy
    /// section is showing.</summary>
    void StartUsage()
    {
        // Needs the energy section's sample writer, a visible page and the energy section still
        // selected; the writer stays set after leaving the section, so the section test is what
        // prevents a start elsewhere.
        if (_usageSample is null || !_visible || _section != SettingsSection.Energy)
            return;
        _usageTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Removing before adding keeps exactly one Sample handler, however often sampling
        // restarts.
        _usageTimer.Tick -= Sample;
        _usageTimer.Tick += Sample;
        using (var process = Process.GetCurrentProcess())
        {
            // A fresh baseline means the first tick measures only the second after the start, not
            // the time the page was hidden; the first figure shows memory only, with CPU as a
            // dash.
            _lastCpu = process.TotalProcessorTime;
            _lastAt = DateTime.UtcNow;
            _usageSample((null, process.WorkingSet64));
        }
        _usageTimer.Start();
    }

    /// <summary>
    /// Only stops the timer; its handler and baseline stay for the next start.
    /// </summary>
    void StopUsage() => _usageTimer?.Stop();

    void Sample(object? sender, object e)
    {
        if (_usageSample is null)
            return;
        using var process = Process.GetCurrentProcess();
        var cpu = process.TotalProcessorTime;
        var now = DateTime.UtcNow;
        // CPU share is CPU time used over wall time elapsed: 0.05 s over 1 s gives 5%, and with
        // several cores busy the figure can exceed 100.
        var seconds = (now - _lastAt).TotalSeconds;
        // A zero or negative elapsed time gives no CPU figure instead of a division by zero.
        double? share = seconds > 0 ? (cpu - _lastCpu).TotalSeconds / seconds * 100 : null;
        _lastCpu = cpu;
        _lastAt = now;
        _usageSample((share, process.WorkingSet64));
    }

    void Music(UiState s)
    {
        var slider = SettingsKit.Slider(s.AudioSensitivity, -12, 12, 1, v => Ctx.Actions.SetAudioSensitivity(v), 200);
        // The sensitivity is dimmed and untouchable while music reaction is off.
        var sensitivity = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
            Opacity = s.ReactToMusic ? 1 : 0.4, IsHitTestVisible = s.ReactToMusic };
        sensitivity.Children.Add(StoreFonts.Label(L.S("settings.audio.subtle"), 12, StoreFonts.Regular, StoreTheme.Muted, align: TextAlignment.Left));
        sensitivity.Children.Add(slider);
        sensitivity.Children.Add(StoreFonts.Label(L.S("settings.audio.intense"), 12, StoreFonts.Regular, StoreTheme.Muted, align: TextAlignment.Left));
        foreach (var label in sensitivity.Children.OfType<TextBlock>())
            label.VerticalAlignment = VerticalAlignment.Center;

        var dot = new Ellipse { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };
        var status = StoreFonts.Label("", 12, StoreFonts.Regular, StoreTheme.Soft, align: TextAlignment.Left);
        status.VerticalAlignment = VerticalAlignment.Center;
        var state = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        state.Children.Add(dot);
        state.Children.Add(status);

        // The music key holds only ReactToMusic, so sensitivity and listening changes arrive here
        // without a rebuild.
        _live.Add(st =>
        {
            SettingsKit.SetSlider(slider, st.AudioSensitivity);
            // The dot takes the Still color only while reacting and listening; the status checks
            // off first, then listening, then idle.
            dot.Fill = StoreTheme.Brush(st.ReactToMusic && st.Listening ? StoreTheme.Still : StoreTheme.Muted);
            status.Text = L.S(!st.ReactToMusic ? "settings.audio.off" : st.Listening ? "win.audio.listening" : "settings.audio.idle");
        });

        Add(Group(L.S("settings.audio"),
            Row(L.S("settings.audio.toggle"), L.S("win.audio.toggle.help"),
                SettingsKit.Switch(s.ReactToMusic, on => Ctx.Actions.SetReactToMusic(on))),
            Row(L.S("settings.audio.sensitivity"), null, sensitivity),
            Row(L.S("settings.audio.status"), null, state)));
        Add(Note(L.S("win.audio.note")));
    }

    /// <summary>A small arrow button that steps a value.</summary>
    static PlainButton Arrow(string glyph, Action click) => new(new Border
    {
        Width = 22, Height = 16,
        Background = StoreTheme.Brush(StoreTheme.Rgba(0, 0, 0, 0)),
        Child = new FontIcon { Glyph = glyph, FontSize = 9, Foreground = StoreTheme.Brush(StoreTheme.Soft),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
    }, click);

    void LockScreen(UiState s)
    {
        // The lock-screen action uses what the first screen shows; with no screens or nothing
        // shown, the button is disabled and its click does nothing.
        var current = s.Screens.FirstOrDefault()?.Shows;
        var use = SettingsKit.Panel(L.S("win.lockscreen.use"), () => { if (current is not null) Ctx.Actions.UseOnLockScreen(current); }, true, height: 38);
        use.IsEnabled = current is not null;
        Add(Group(L.S("store.settings.lockScreen"),
            Row(L.S("win.lockscreen.use"), L.S("win.lockscreen.use.help"), use)));
        // The screen saver is a supporter feature: without a licence the switch shows
        // off, beside a gold pill. Its declined flip only opens the paywall, so the page is
        // built anew on the next update to draw the switch off again.
        bool premium = s.Premium.IsPremium;
        // Without a licence the saver is drawn as off whatever is stored, and the wait row below
        // is left out.
        bool saver = s.ScreenSaver && premium;
        // A stored wait of zero or less is replaced by 5 minutes when the switch sends its change.
        UIElement toggle = SettingsKit.Switch(saver, v => { if (!premium) _signature = null; Ctx.Actions.SetScreenSaver(v, s.ScreenSaverMinutes > 0 ? s.ScreenSaverMinutes : 5); });
        if (!premium)
        {
            var locked = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            locked.Children.Add(SettingsKit.GoldPill());
            locked.Children.Add(toggle);
            toggle = locked;
        }
        // The wait, shown only while the feature is on: turning it off takes this
        // row with it rather than leaving an idle number on screen.
        FrameworkElement? time = null;
        if (saver)
        {
            // A saved wait that is not among the standard ones is put first as its own chip, so it
            // still shows as selected.
            int[] minutes = SaverMinutes.Contains(s.ScreenSaverMinutes)
                ? SaverMinutes : [s.ScreenSaverMinutes, .. SaverMinutes];
            var picker = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            foreach (var m in minutes)
                picker.Children.Add(SettingsKit.Chip(L.F("win.screensaver.after", m), s.ScreenSaverMinutes == m, () => Ctx.Actions.SetScreenSaver(true, m)));
            time = Row(L.S("win.screensaver.wait"), null, picker);
        }
        // Windows' own screen-saver settings (which saver, which password): this PC's,
        // reached through the system rather than kept by Cyvevio.
        var open = SettingsKit.Panel(L.S("win.screensaver.open"),
            () => Process.Start(new ProcessStartInfo("control.exe", "desk.cpl,,@screensaver") { UseShellExecute = true }), height: 38);
        // When the saver is off, time is null and Group drops that row.
        Add(Group(L.S("win.screensaver.title"),
            Row(L.S("win.screensaver.toggle"), L.S("win.screensaver.help"), toggle),
            time,
            Row(L.S("win.screensaver.windows"), null, open)));
    }

    /// <summary>Rotation intervals, in minutes.</summary>
    static readonly int[] Intervals = [5, 15, 30, 60, 1440];
    /// <summary>The screen saver's waits, in minutes.</summary>
    static readonly int[] SaverMinutes = [1, 3, 5, 10, 15, 30, 60];

    /// <summary>How a rotation interval reads: 0 rotates only on launch.</summary>
    internal static string IntervalLabel(int minutes) => minutes switch
    {
        0 => L.S("rotation.every.launch"),
        60 => L.S("rotation.every.hour"),
        1440 => L.S("rotation.every.day"),
        _ when minutes > 60 && minutes % 60 == 0 => L.F("win.rotation.hours", minutes / 60),
        _ => L.F("rotation.every.min", minutes),
    };

    void Automation(UiState s)
    {
        bool premium = s.Premium.IsPremium;
        if (!premium)
        {
            // Without a licence a banner leads the section: the gold pill, the explanation in the
            // spare width, and an unlock button that routes to the premium page.
            var grid = new Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(SettingsKit.GoldPill());
            var locked = StoreFonts.Label(L.S("settings.automation.locked"), 13, StoreFonts.Regular, StoreTheme.Soft,
                align: TextAlignment.Left);
            locked.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(locked, 1);
            grid.Children.Add(locked);
            var unlock = StoreButtons.Gold(L.S("settings.premium.unlock"), () => Ctx.Router.Go(StoreRoute.Premium), height: 34);
            AutomationProperties.SetName(unlock, L.S("settings.premium.unlock"));
            Grid.SetColumn(unlock, 2);
            grid.Children.Add(unlock);
            Add(grid);
        }

        // Rotation reads as on only with a licence, so an unlicensed user sees it off whatever is
        // stored, with no interval or favourites row.
        bool rotating = s.RotationEnabled && premium;
        FrameworkElement? rotationInterval = null;
        if (rotating)
        {
            // A saved interval the list does not offer is kept as its own chip rather
            // than silently rounded up to the next one.
            int[] options = Intervals.Contains(s.RotationMinutes) ? Intervals : [s.RotationMinutes, .. Intervals];
            var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            foreach (var minutes in options)
            {
                // Each chip turns rotation on with its interval, and the chip equal to the stored
                // interval is drawn as chosen.
                chips.Children.Add(SettingsKit.Chip(IntervalLabel(minutes), s.RotationMinutes == minutes,
                    () => Ctx.Actions.SetRotation(true, minutes)));
            }
            rotationInterval = Row(L.S("settings.rotation.every"), null, chips);
        }

        // The favourites row warns only when favourites-only is on and AutoRotation judges the
        // starred count too small.
        var favorites = rotating
            ? Row(L.S("settings.rotation.favoritesOnly"),
                s.RotationFavoritesOnly && Core.Stills.AutoRotation.TooFewFavorites(s.StarredCount)
                    ? L.S("settings.rotation.favoritesFew") : null,
                SettingsKit.Switch(s.RotationFavoritesOnly, on => Ctx.Actions.SetRotationFavoritesOnly(on)))
            : null;
        // The multi-screen note appears only with more than one screen; turning rotation on keeps
        // the stored interval if it is positive and otherwise uses 30 minutes.
        Add(Group(L.S("settings.rotation"),
            Row(L.S("settings.rotation.toggle"), s.Screens.Count > 1 ? L.S("settings.rotation.note") : null,
                SettingsKit.Switch(rotating, on => { if (!premium) _signature = null; Ctx.Actions.SetRotation(on, s.RotationMinutes > 0 ? s.RotationMinutes : 30); })),
            rotationInterval, favorites));

        bool scheduling = s.ScheduleEnabled && premium;
        // The toggle's detail follows the stored flag, not the licensed one, so it can describe an
        // empty or filled schedule while the switch is drawn off.
        var scheduleRows = new List<FrameworkElement?>
        {
            Row(L.S("settings.schedule.toggle"),
                s.ScheduleEnabled ? L.S(s.Schedule.Count == 0 ? "settings.schedule.empty" : "settings.schedule.populated") : null,
                SettingsKit.Switch(scheduling, on => { if (!premium) _signature = null; Ctx.Actions.SetSchedule(on, s.Schedule); })),
        };
        if (scheduling)
        {
            // Rows are listed by time of day, whatever order the schedule is stored in.
            foreach (var entry in s.Schedule.OrderBy(e => e.MinutesOfDay))
                scheduleRows.Add(ScheduleRow(s, entry));
            var plus = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            plus.Children.Add(StoreIcons.View(StoreIcon.Plus, 13, 2.4, StoreTheme.Text));
            plus.Children.Add(StoreFonts.Label(L.S("settings.schedule.addTime"), 13, StoreFonts.Regular, StoreTheme.Text, align: TextAlignment.Left));
            foreach (var item in plus.Children.OfType<FrameworkElement>())
                item.VerticalAlignment = VerticalAlignment.Center;
            // Each click adds one entry built from the state this page was last built with.
            var add = SettingsKit.Panel(plus, () => AddEntry(s), height: 38);
            // Without a wallpaper there is nothing to schedule, so the button is off.
            add.IsEnabled = s.Wallpapers.Count > 0;
            AutomationProperties.SetName(add, L.S("settings.schedule.addTime"));
            scheduleRows.Add(new Border { Padding = new Thickness(18, 12, 18, 12), Child = add });
        }
        // The list is spread into Group's params array; null rows are dropped there.
        Add(Group(L.S("settings.schedule"), [.. scheduleRows]));
    }

    /// <summary>
    /// Every schedule write keeps the enabled flag from the state this build came from and sorts
    /// the entries by time of day before sending.
    /// </summary>
    void Commit(UiState s, IEnumerable<Core.Schedule.ScheduleEntry> entries)
        => Ctx.Actions.SetSchedule(s.ScheduleEnabled, entries.OrderBy(e => e.MinutesOfDay).ToList());

    FrameworkElement ScheduleRow(UiState s, Core.Schedule.ScheduleEntry entry)
    {
        // Replaces the entry with this row's Id and forces that Id back onto the edited copy, so
        // it cannot take another entry's place; every other entry passes through unchanged.
        void Edit(Core.Schedule.ScheduleEntry updated)
            => Commit(s, s.Schedule.Select(e =>
                e.Id == entry.Id ? updated with { Id = entry.Id } : e));

        var row = new Grid { Padding = new Thickness(18, 10, 18, 10), ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // A time equal to the entry's current one is not written, so leaving the box without
        // editing sends nothing.
        row.Children.Add(TimeField(entry.Hour, entry.Minute, (h, m) =>
        {
            if (h != entry.Hour || m != entry.Minute)
                Edit(entry with { Hour = h, Minute = m });
        }));
        var arrow = StoreFonts.Label("→", 14, StoreFonts.Regular, StoreTheme.Muted, align: TextAlignment.Left);
        arrow.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(arrow, 1);
        row.Children.Add(arrow);
        // A wallpaper choice replaces only this entry's wallpaper, keeping its time.
        var pick = WallpaperButton(s, entry.WallpaperId, id => Edit(entry with { WallpaperId = id }));
        Grid.SetColumn(pick, 2);
        row.Children.Add(pick);
        // Removal keeps every entry whose Id differs from this row's, so the remaining ones are
        // sent sorted as usual.
        var remove = new PlainButton(StoreIcons.View(StoreIcon.Trash, 15, 1.9, SettingsKit.Error),
            () => Commit(s, s.Schedule.Where(e => e.Id != entry.Id)), L.S("win.schedule.remove"))
        { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(remove, 3);
        row.Children.Add(remove);
        return row;
    }

    /// <summary>A rounded box holding a setting's pieces.</summary>
    static Grid ControlBox(FrameworkElement content)
        => Rim.Over(new Border { Height = 44, CornerRadius = new CornerRadius(12),
            Background = StoreTheme.Brush(StoreTheme.White(0.07)), Child = content }, StoreTheme.White(0.10), 12);

    /// <summary>A time of day: the value in a text box, with two stacked arrows on the
    /// right that step it by fifteen minutes, all in one box.</summary>
    FrameworkElement TimeField(int hour, int minute, Action<int, int> commit)
    {
        var box = SettingsKit.PlainTextBox("", 15);
        StoreFonts.Style(box, 15, StoreFonts.Semibold);
        box.Width = 54;
        box.Text = FormatTime(hour, minute);
        // Five characters fit "HH:MM"; ParseTime also accepts the shorter "HHMM" form.
        box.MaxLength = 5;

        // A time that doesn't parse puts the saved one back.
        void Commit()
        {
            var time = ParseTime(box.Text);
            if (time is not null)
                commit(time.Value.hour, time.Value.minute);
            else
                box.Text = FormatTime(hour, minute);
        }
        // Both submitting the box and losing focus commit the typed text.
        SettingsKit.OnSubmit(box, Commit);
        box.LostFocus += (_, _) => Commit();

        void Step(int by)
        {
            // Only the sign of by matters, and steps always start from the time this field was
            // built with.
            int total = hour * 60 + minute;
            // Steps land on the next quarter hour in their direction, wrapping round
            // midnight.
            int next = by > 0 ? (total / 15 + 1) * 15 : ((total + 14) / 15 - 1) * 15;
            // Normalizes into 0 to 1439: 23:50 up reaches 1440 and becomes 00:00, and 00:00 down
            // gives -15 and becomes 1425, 23:45.
            next = ((next % 1440) + 1440) % 1440;
            commit(next / 60, next % 60);
        }

        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // The first arrow steps forward and the second steps back.
        stack.Children.Add(Arrow("\uE70E", () => Step(15)));
        stack.Children.Add(Arrow("\uE70D", () => Step(-15)));
        var field = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Padding = new Thickness(14, 0, 6, 0) };
        field.Children.Add(new FontIcon { Glyph = "\uE823", FontSize = 13, Foreground = StoreTheme.Brush(StoreTheme.Soft), VerticalAlignment = VerticalAlignment.Center });
        field.Children.Add(box);
        field.Children.Add(stack);
        return ControlBox(field);
    }

    /// <summary>
    /// Pads both parts to two digits: 9 and 5 give "09:05".
    /// </summary>
    internal static string FormatTime(int h, int m) => $"{h:00}:{m:00}";

    /// <summary>A clock time as typed: "10:30" or "1030". Null when it is not a valid
    /// time of day.</summary>
    internal static (int hour, int minute)? ParseTime(string s)
    {
        // Splits on every run of non-digits and drops empty pieces, so any separator works:
        // "10:30", "10.30" and "10 h 30" all give 10 and 30.
        var digits = System.Text.RegularExpressions.Regex.Split(s, @"\D+").Where(d => d.Length > 0).ToList();
        int? h = null;
        int m = 0;
        // With two or more groups only the first two are read; a minute group that does not parse
        // as an int counts as 0.
        if (digits.Count >= 2)
        {
            h = int.TryParse(digits[0], out var a) ? a : null;
            m = int.TryParse(digits[1], out var b) ? b : 0;
        }
        else if (digits.Count == 1)
        {
            var d = digits[0];
            // A single group of up to two digits is an hour alone, so "9" gives 09:00; a longer
            // group takes its last two digits as minutes, so "930" gives 09:30 and "1030" gives
            // 10:30.
            if (d.Length <= 2)
                h = int.TryParse(d, out var one) ? one : null;
            else
            {
                h = int.TryParse(d[..^2], out var two) ? two : null;
                m = int.TryParse(d[^2..], out var mm) ? mm : 0;
            }
        }
        // An hour outside 0 to 23, minutes outside 0 to 59, an hour that failed to parse, or no
        // digits at all gives null: "25:00" and "" both fail.
        return h is { } hh && hh is >= 0 and <= 23 && m is >= 0 and <= 59 ? (hh, m) : null;
    }

    /// <summary>The wallpaper a schedule entry shows: thumbnail, name and a chevron,
    /// one button that opens a menu of the wallpapers. The id may name one Cyvevio no
    /// longer has, and then the slot shows the id itself.</summary>
    FrameworkElement WallpaperButton(UiState s, string id, Action<string> pick)
    {
        var wallpaper = s.Wallpapers.FirstOrDefault(x => x.Id == id);
        var thumb = new Grid { Width = 52, Height = 32, CornerRadius = new CornerRadius(6),
            Background = StoreTheme.Brush(StoreTheme.White(0.06)) };
        // The picture itself beside its name, when its thumbnail is on disk.
        var path = wallpaper?.Thumbnail ?? Ctx.Thumbnails.GetValueOrDefault(id);
        // The wallpaper's own thumbnail is tried first, then the context's thumbnail for the id; a
        // path missing on disk leaves the slot showing only its background.
        if (path is not null && System.IO.File.Exists(path))
            thumb.Children.Add(new Image { Source = new BitmapImage(new Uri(path)) { DecodePixelWidth = 104 }, Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill });
        // An id with no matching wallpaper shows the id itself as the name and the accessible
        // name.
        var name = StoreFonts.Label(wallpaper?.Title ?? id, 13, StoreFonts.Medium,
            StoreTheme.Text, align: TextAlignment.Left);
        name.VerticalAlignment = VerticalAlignment.Center;
        var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Padding = new Thickness(6, 6, 14, 6) };
        inner.Children.Add(thumb);
        inner.Children.Add(name);
        inner.Children.Add(new FontIcon { Glyph = "\uE70D", FontSize = 10, Foreground = StoreTheme.Brush(StoreTheme.Soft), VerticalAlignment = VerticalAlignment.Center });

        var box = ControlBox(inner);
        box.HorizontalAlignment = HorizontalAlignment.Left;
        // The button has no click action of its own; attaching the menu as its Flyout makes a
        // press open the menu.
        var button = new PlainButton(box, null) { HorizontalAlignment = HorizontalAlignment.Left };
        var menu = new MenuFlyout { Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.Bottom };
        foreach (var item in s.Wallpapers)
        {
            // The wallpaper this entry uses is the checked item.
            var entry = new ToggleMenuFlyoutItem { Text = item.Title, IsChecked = item.Id == id };
            var chosen = item.Id;
            // Picking the wallpaper already set does nothing; any other item calls pick with its
            // id.
            entry.Click += (_, _) => { if (chosen != id) pick(chosen); };
            menu.Items.Add(entry);
        }
        button.Flyout = menu;
        AutomationProperties.SetName(button, wallpaper?.Title ?? id);
        return button;
    }

    /// <summary>New entries start with a wallpaper that isn't already scheduled, while
    /// there are any left; the first entry starts with the one the main screen shows,
    /// when it is among the wallpapers.</summary>
    void AddEntry(UiState s)
    {
        var taken = s.Schedule.Select(e => e.WallpaperId).ToHashSet();
        var slide = s.Screens.FirstOrDefault()?.Shows;
        var shown = slide is not null && s.Wallpapers.Any(w => w.Id == slide) ? slide : null;
        // With wallpapers A and B and one entry already on A, the new entry gets B; once every
        // wallpaper is taken it falls back to the one the first screen shows, then to the first
        // wallpaper.
        var id = s.Schedule.Count == 0
            ? shown ?? s.Wallpapers.FirstOrDefault()?.Id
            : s.Wallpapers.FirstOrDefault(w => !taken.Contains(w.Id))?.Id
                ?? shown ?? s.Wallpapers.FirstOrDefault()?.Id;
        // Only an empty wallpaper list leaves no id, and then nothing is added; the add button is
        // disabled in that case anyway.
        if (id is null)
            return;
        // The new entry's time comes from the existing entries' minutes of the day.
        var time = NextFree(s.Schedule.Select(e => e.MinutesOfDay));
        Commit(s, [.. s.Schedule, new Core.Schedule.ScheduleEntry(time / 60, time % 60, id)]);
    }

    /// <summary>The middle of the longest free stretch of the day, so a new entry lands
    /// the furthest from the ones already there. 08:00 on an empty day.</summary>
    internal static int NextFree(IEnumerable<int> times)
    {
        // Times are wrapped into a single day and duplicates removed, so two entries at the same
        // minute count as one.
        var used = times.Select(t => ((t % 1440) + 1440) % 1440).Distinct().Order().ToList();
        if (used.Count == 0)
            return 8 * 60;
        // With 08:00 and 20:00 there are two 720-minute gaps; the first, from 08:00, is kept, and
        // 480 + 360 = 840 gives 14:00. A lone 23:00 gives a 1440 gap, and 1380 + 720 = 2100 rounds
        // to the hour and wraps to 660, 11:00.
        int start = used[0], gap = -1;
        for (int i = 0; i < used.Count; i++)
        {
            // The last time's gap runs round midnight to the first time, measured as the first
            // plus 1440.
            int next = i + 1 < used.Count ? used[i + 1] : used[0] + 1440;
            // The strict comparison keeps the earliest of several equal gaps.
            if (next - used[i] > gap)
            {
                start = used[i];
                gap = next - used[i];
            }
        }
        // The centre of that gap, rounded down to the hour.
        return ((((start + gap / 2) / 60 * 60) % 1440) + 1440) % 1440;
    }

    void LanguageSection(UiState s)
    {
        var languages = new (string Code, string Name)[]
        {
            ("", L.S("win.language.system")), ("pt-BR", L.S("settings.language.ptBR")), ("en", L.S("settings.language.en")),
        };
        Add(Group(L.S("settings.language"),
            Row(L.S("settings.language"), null, SettingsKit.Segmented(languages, s.Language, code =>
            {
                // Relocalizing rebuilds the window; the new page reopens this section.
                var before = L.Language;
                Ctx.Actions.SetLanguage(code);
                // Only a real change of L.Language, in a StoreWindow, rebuilds the window; a
                // choice that leaves the language as it was stays on this page.
                if (L.Language != before && Ctx.Window is StoreWindow store)
                {
                    // Stored before the request so the page built for the new window opens on this
                    // section, within the five seconds ReopenOn allows.
                    _reopenOn = (SettingsSection.Language, DateTime.UtcNow);
                    store.RequestRelocalize();
                }
            }))));
    }

    void Storage(UiState s)
    {
        // A missing image list counts as zero; exactly one image uses the singular text, and any
        // other count, zero included, uses the plural form.
        var count = s.Images?.Count ?? 0;
        Add(Group(L.S("store.settings.storage"),
            Row(L.S("images.title"), L.S("images.privacy"),
                StoreFonts.Label(count == 1 ? L.S("images.count.one") : L.F("images.count.many", count), 12, StoreFonts.Regular, StoreTheme.Soft, align: TextAlignment.Left)),
            Row(L.S("settings.storage.wipe"), L.S("settings.storage.wipe.help"),
                SettingsKit.Panel(L.S("settings.storage.wipe"), () =>
                    SettingsKit.Confirm(Ctx, L.S("settings.storage.wipe.confirm"), L.S("settings.storage.wipe.help"), L.S("settings.storage.wipe"), () => Ctx.Actions.RemoveDownloaded(), destructive: true), height: 38))));
    }

    void About(UiState s)
    {
        var device = StoreFonts.Label(s.Premium.DeviceId, 12, StoreFonts.Regular, StoreTheme.Muted, align: TextAlignment.Left);
        // The device id is set in a monospaced font and can be selected, so it can be read and
        // copied exactly.
        device.FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Cascadia Mono,Consolas");
        device.IsTextSelectionEnabled = true;
        device.VerticalAlignment = VerticalAlignment.Center;
        ToolTipService.SetToolTip(device, L.S("win.premium.deviceHelp"));
        var deviceValue = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        deviceValue.Children.Add(device);
        deviceValue.Children.Add(SettingsKit.Panel(L.S("win.premium.copy"),
            () =>
            {
                var data = new Windows.ApplicationModel.DataTransfer.DataPackage();
                data.SetText(s.Premium.DeviceId);
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data);
                // A banner confirms the copy once the id is on the clipboard.
                Ctx.Banner(L.S("win.settings.copied"));
            }, false, height: 30));
        // Only the two known key kinds get a detail line; any other value leaves the device row
        // without one.
        string? keyKind = s.Premium.KeyKind switch
        {
            "tpm" => L.S("win.premium.key.tpm"),
            "software" => L.S("win.premium.key.software"),
            _ => null,
        };
        var info = L.S("settings.about");
        var version = Row(L.S("settings.about.version"), null,
            StoreFonts.Label(s.Version, 13, StoreFonts.Regular, StoreTheme.Soft, align: TextAlignment.Left));
        var devices = Row(L.S("settings.about.device"), keyKind, deviceValue);
        var mail = Row(L.S("settings.about.feedback"), L.S("settings.about.feedback.body"),
            SettingsKit.Panel(L.S("feedback.send"), AppController.OpenFeedback, false, height: 38));
        var logs = Row(L.S("win.menu.logs"), null,
            SettingsKit.Panel(L.S("win.settings.logs.open"), () => Ctx.Actions.OpenLogs(), false, height: 38));
        // A failed send shows its error in place of the help line.
        string logHelp = s.LogSend switch
        {
            { Error: { } error } => error,
            { Reference: not null } => L.S("win.settings.logs.sent.help"),
            _ => L.S("win.settings.logs.send.help"),
        };
        // An error takes precedence over a reference in the send row's help line; with neither, or
        // no send at all, the plain help shows.
        Add(Group(info, version, devices, mail, logs,
            Row(L.S("win.settings.logs.send"), logHelp, LogSendControl(s.LogSend))));
    }

    /// <summary>The log's place in the interface: a button, "Sending...", or the
    /// reference the supporter asked for, shown and copyable.</summary>
    FrameworkElement LogSendControl(UiLogSend? state)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // Sending is checked first, so a state that is sending shows the spinner even if it also
        // holds a reference; a null state matches neither pattern and ends at the send button.
        if (state is { Sending: true })
        {
            row.Children.Add(SettingsKit.Spinner(16));
            var label = StoreFonts.Label(L.S("win.settings.logs.sending"), 12, StoreFonts.Regular, StoreTheme.Soft,
                align: TextAlignment.Left);
            label.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(label);
            return row;
        }
        // A returned reference replaces the send button, so logs can only be sent again once the
        // state no longer holds one.
        if (state is { Reference: { } code })
        {
            var value = StoreFonts.Label(code, 14, StoreFonts.Regular, StoreTheme.Soft,
                align: TextAlignment.Left);
            value.FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Cascadia Mono,Consolas");
            value.IsTextSelectionEnabled = true;
            value.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(value);
            row.Children.Add(SettingsKit.Panel(L.S("win.premium.copy"), () =>
            {
                var data = new Windows.ApplicationModel.DataTransfer.DataPackage();
                data.SetText(code);
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data);
                Ctx.Banner(L.S("win.settings.copied"));
            }, false, height: 30));
            return row;
        }
        // Nothing sent yet, or a failure: the button is offered again.
        row.Children.Add(SettingsKit.Panel(L.S("win.settings.logs.send.button"),
            () => SettingsKit.Confirm(Ctx, L.S("win.settings.logs.send.confirm"), L.S("win.settings.logs.send.confirm.body"), L.S("win.settings.logs.send.button"), () => Ctx.Actions.SendLogs()),
            false, height: 38));
        // The send button only opens a confirmation; SendLogs runs after it is accepted.
        return row;
    }
}
