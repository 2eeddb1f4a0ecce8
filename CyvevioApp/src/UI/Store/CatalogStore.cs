using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Cyvevio.Core.Catalog;
using Cyvevio.Core.Package;

namespace Cyvevio.App.UI.Store;

// -----------------------------------------------------
// STORE CATALOG.
// -----------------------------------------------------

/// <summary>The store wall, the shelves, the picks, and the cards' picture work.</summary>
internal static class CatalogStore
{
    /// <summary>HERO INDEX.
    /// 
    /// The banner card currently shown.</summary>
    public static int HeroIndex { get; set; }

    private const int MaxMemo = 400;

    private static readonly Dictionary<string, BitmapImage> Memo = new();
    private static readonly Queue<string> MemoOrder = new();

    public static bool IsLocked(UiCatalogItem item, UiState s) => item.LockedFor(s.Premium);

    /// <summary>Whether any display currently shows this item's installed copy.</summary>
    public static bool IsOnScreen(UiCatalogItem item, UiState s)
    {
        var local = item.LocalId;
        return local != null && s.Screens.Any(sc => sc.Shows == local);
    }

    public static bool IsInstalling(UiCatalogItem item, UiState s) => s.Catalog.Installing == item.Id;

    /// <summary>The line under a wallpaper's name: group, then kind.</summary>
    public static string Subtitle(UiCatalogItem item)
    {
        const string sep = " · ";
        // A null category is dropped by OfType, so an uncategorized item shows only its kind, with
        // no separator.
        return string.Join(sep, ((string?[])[
            item.Category is { } c ? L.S(CatalogCategories.StringKey(c)) : null,
            L.S(MediumFilters.StringKey(MediumOf(item.Type))),
        ]).OfType<string>());
    }

    public static MediumFilter MediumOf(WallpaperType t) => t switch
    {
        WallpaperType.Video => MediumFilter.Video,
        WallpaperType.Web => MediumFilter.Web,
        WallpaperType.Hlsl or WallpaperType.Metal => MediumFilter.Shader,
        _ => MediumFilter.Image,
    };

    /// <summary>The one status label a card shows, at a glance: on the screen, a
    /// locked pick, or its plain kind. Shown on several displays is one badge,
    /// not one per display.</summary>
    public static (BadgeKind, string?, Windows.UI.Color?) Badge(UiCatalogItem item, UiState s)
    {
        // On screen takes precedence over premium, so a premium item in use still shows the
        // on-screen label.
        if (IsOnScreen(item, s))
        {
            return (BadgeKind.Custom, L.S("store.badge.onScreen"), StoreTheme.Text);
        }
        if (item.Premium && !s.Premium.IsPremium)
        {
            return (BadgeKind.Premium, null, null);
        }
        return (item.Premium ? BadgeKind.Premium : BadgeKind.Free, null, null);
    }

    /// <summary>A dictionary word title-cased for a heading.</summary>
    public static string Capitalized(string s) =>
        CultureInfo.CurrentCulture.TextInfo.ToTitleCase(s.ToLower(CultureInfo.CurrentCulture));

    /// <summary>Eight cards for the banner: the lineup covers that exist in the
    /// catalog, each one its family's most installed, then one still wallpaper
    /// and the moving ones by popularity until there are eight.</summary>
    public static List<(UiCatalogItem, FeaturedCollection?)> Heroes(IReadOnlyList<UiCatalogItem> items)
    {
        var picks = new List<(UiCatalogItem, FeaturedCollection?)>();
        foreach (var spot in FeaturedCollection.Lineup)
        {
            var covers = items.Where(i => i.Category == spot.Category).ToList();
            // The named cover wins. If that stem is absent, the family's most installed member of
            // the category stands in. An empty category adds no pick.
            var pick = covers.FirstOrDefault(i => i.Stem == spot.CoverStem)
                       ?? covers.MaxBy(i => i.Installs);
            if (pick is not null)
            {
                picks.Add((pick, spot));
            }
        }

        // Families already covered by lineup picks are excluded from the fill, so the banner never
        // shows two cards from one family.
        var families = picks.Select(x => Family(x.Item1)).ToHashSet();
        var byPopularity = items.OrderByDescending(i => i.Installs).ToList();
        // At most one still wallpaper, the most installed whose family is not yet shown. Every
        // other fill slot goes to moving wallpapers.
        var flat = byPopularity.FirstOrDefault(i => i.IsStill && !families.Contains(Family(i)));
        foreach (var pick in (flat is null ? [] : new[] { flat }).Concat(byPopularity.Where(i => !i.IsStill)))
        {
            // The lineup itself is not capped here, so a lineup longer than eight returns more
            // than eight.
            if (picks.Count >= 8)
            {
                break;
            }
            // HashSet.Add returning false skips a second card from a family already picked.
            if (families.Add(Family(pick)))
            {
                picks.Add((pick, null));
            }
        }
        return picks;
    }

    /// <summary>One sort over the same list — always stable, so two
    /// wallpapers with the same reading keep the index's own order.</summary>
    public static List<UiCatalogItem> Ordered(IReadOnlyList<UiCatalogItem> items, CatalogSort order)
    {
        // Recency is sorted first with the original index as tie-break; popularity is then sorted
        // over that list with its own index, so equal install counts fall back to newest first and
        // then to index order.
        var byRecency = items.Select((item, i) => (item, i))
            .OrderByDescending(x => x.item.Created ?? DateTimeOffset.MinValue).ThenBy(x => x.i)
            .Select(x => x.item).ToList();
        return order == CatalogSort.Popular
            ? byRecency.Select((item, i) => (item, i)).OrderByDescending(x => x.item.Installs).ThenBy(x => x.i)
                .Select(x => x.item).ToList()
            : byRecency;
    }

    /// <summary>The shelves and who landed where: a category only when it has
    /// members, empty ones vanish, and the uncategorized come last.</summary>
    public static List<(CatalogCategory?, List<UiCatalogItem>)> Shelves(IReadOnlyList<UiCatalogItem> items)
    {
        var shelves = new List<(CatalogCategory?, List<UiCatalogItem>)>();
        foreach (var c in CatalogCategories.All)
        {
            var members = items.Where(i => i.Category == c).ToList();
            if (members.Count > 0)
            {
                shelves.Add((c, members));
            }
        }
        // Uncategorized items are added after the ordered categories, so they always come last.
        var other = items.Where(i => i.Category is null).ToList();
        if (other.Count > 0)
        {
            shelves.Add((null, other));
        }
        return shelves;
    }

    /// <summary>Use installs it from the catalog, on one display when one is named.</summary>
    public static void Use(StoreContext ctx, UiCatalogItem item, string? device = null) =>
        ctx.Actions.InstallFromCatalog(item.Id, device);

    /// <summary>One display's name, numbered by order — the same format the
    /// wallpaper window uses, so a name means one thing everywhere.</summary>
    public static string ScreenName(UiState s, int index) =>
        L.F("win.menu.screen", index + 1, s.Screens[index].Name);

    /// <summary>The Use menu for a card: Use, then each display by order when
    /// there are several, then Details.</summary>
    public static MenuFlyout ContextMenu(StoreContext ctx, UiCatalogItem item)
    {
        var menu = new MenuFlyout();
        var use = new MenuFlyoutItem { Text = L.S("store.use") };
        use.Click += (_, _) => Use(ctx, item);
        menu.Items.Add(use);
        // Per-display entries appear only with two or more screens. With one, plain Use already
        // covers it.
        if (ctx.State is { } s && s.Screens.Count > 1)
        {
            for (int i = 0; i < s.Screens.Count; i++)
            {
                // The device is copied before the closure, so each menu item keeps its own
                // display.
                var device = s.Screens[i].Device;
                var pick = new MenuFlyoutItem { Text = L.F("workshop.menu.perDisplay", ScreenName(s, i)) };
                pick.Click += (_, _) => Use(ctx, item, device);
                menu.Items.Add(pick);
            }
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        var details = new MenuFlyoutItem { Text = L.S("store.details") };
        details.Click += (_, _) => ctx.Router.Go(StoreRoute.Record(item.Id));
        menu.Items.Add(details);
        return menu;
    }

    private static BitmapImage? Bitmap(string? url, int decodeWidth)
    {
        if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out var src))
        {
            return null;
        }
        // Quantized so a continuous zoom does not mean a fresh decode per step.
        decodeWidth = (int)Math.Ceiling(decodeWidth * ZoomBucket);
        // The width is part of the key, so one url cached at two sizes takes two slots.
        var key = $"{url}|{decodeWidth}";
        if (Memo.TryGetValue(key, out var cached))
        {
            return cached;
        }
        var image = new BitmapImage { DecodePixelWidth = decodeWidth, DecodePixelType = DecodePixelType.Logical, UriSource = src };
        // Bounded: the cards downsize on a resize and every version keeps
        // its key, so without this the memo grew for the app's whole life.
        Memo[key] = image;
        // Eviction is first-in first-out by insertion. A cache hit does not move a key back in the
        // order.
        MemoOrder.Enqueue(key);
        while (MemoOrder.Count > MaxMemo)
        {
            Memo.Remove(MemoOrder.Dequeue());
        }
        return image;
    }

    public static double ZoomBucket => Math.Max(1, Math.Ceiling(StoreWindow.Zoom * 10) / 10);

    /// <summary>A card's bitmap cell: thumb from the wall, else gray filler.</summary>
    public static Grid Picture(UiCatalogItem item, int decodeWidth = 480)
    {
        var square = new Grid { Background = StoreTheme.Brush(StoreTheme.CardRaised) };
        if (Bitmap(item.ThumbUrl, decodeWidth) is { } thumb)
        {
            square.Children.Add(new Image
            {
                Source = thumb, Stretch = Stretch.UniformToFill,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            });
        }
        return square;
    }

    /// <summary>A thumb on disk as a card picture: gray filler when there is
    /// no file.</summary>
    public static Grid LocalPicture(string? path)
    {
        var square = new Grid { Background = StoreTheme.Brush(StoreTheme.CardRaised) };
        if (path == null || !File.Exists(path))
        {
            return square;
        }
        var image = new Image
        {
            Stretch = Stretch.UniformToFill,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        square.Children.Add(image);
        // Decoded at card width from the file's own bytes; a failed read
        // just leaves the filler.
        _ = PaintLocalAsync();
        return square;

        async Task PaintLocalAsync()
        {
            try
            {
                var bitmap = new BitmapImage { DecodePixelWidth = (int)Math.Ceiling(360 * ZoomBucket), DecodePixelType = DecodePixelType.Logical };
                using var stream = File.OpenRead(path);
                await bitmap.SetSourceAsync(stream.AsRandomAccessStream());
                image.Source = bitmap;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException)
            {
            }
        }
    }

    /// <summary>
    /// The family is the lower-cased stem up to its first hyphen, so "Ocean-Dusk" and "ocean-night"
    /// share "ocean". A stem with no hyphen is its own family.
    /// </summary>
    private static string Family(UiCatalogItem i) => i.Stem.ToLowerInvariant().Split('-')[0];

    // ---- watching the index -------------------------------------------

    private sealed class Watch
    {
        public string? Message;
        public string? Error;
        public DispatcherQueueTimer? Timer;
    }

    /// <summary>
    /// Keyed weakly on the context, so a dropped store context takes its watch state and timer
    /// reference with it.
    /// </summary>
    private static readonly ConditionalWeakTable<StoreContext, Watch> Watches = new();
    private static Action<string>? _log;

    /// <summary>CATALOG.
    /// 
    /// MESSAGES: the index's own status line and its error each become a
    /// banner, once per change.
    /// 
    /// REFRESH: a timer asks for a catalog load every five minutes while the
    /// store window still has content, and stops once it is gone.</summary>
    public static void Observe(StoreContext ctx, UiState s, DispatcherQueue queue)
    {
        // The first context's logger is kept for Safe; later contexts do not replace it.
        _log ??= ctx.Log;
        var w = Watches.GetOrCreateValue(ctx);
        // The message and the error are tracked apart, so a change in one never re-shows the
        // other. Going back to null clears the memo without a banner, which lets the same text
        // banner again if it returns later.
        if (s.Catalog is var c && c.Message != w.Message)
        {
            w.Message = c.Message;
            if (c.Message is { } m)
            {
                ctx.Banner(m);
            }
        }
        if (s.Catalog is var cError && cError.Error != w.Error)
        {
            w.Error = cError.Error;
            if (cError.Error is { } e)
            {
                ctx.Banner(e);
            }
        }

        // Only one timer per context. Later calls update the messages but never add another tick.
        if (w.Timer is null)
        {
            w.Timer = queue.CreateTimer();
            w.Timer.Interval = TimeSpan.FromMinutes(5);
            // Safe wraps the tick so a fault in the load request is logged and the timer keeps
            // running.
            w.Timer.Tick += (t, _) => Safe(() =>
            {
                bool open;
                try
                {
                    // A closed window can throw on this read instead of returning null, so both
                    // outcomes count as gone.
                    open = ctx.Window.Content?.XamlRoot != null;
                }
                catch (COMException)
                {
                    open = false; // the handle went dead with the window
                }
                if (!open)
                {
                    t.Stop();
                    return;
                }
                ctx.Actions.LoadCatalogIfNeeded();
            });
            w.Timer.Start();
        }
    }

    /// <summary>Runs a UI callback and logs a fault instead of letting it
    /// take the window.</summary>
    public static void Safe(Action a)
    {
        try
        {
            a();
        }
        catch (Exception ex)
        {
            _log?.Invoke($"ui: {ex}");
        }
    }

    public static void Fade(UIElement e, double to, int ms, Action? done = null)
    {
        var fade = new DoubleAnimation { To = to, Duration = TimeSpan.FromMilliseconds(ms), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        Storyboard.SetTarget(fade, e);
        Storyboard.SetTargetProperty(fade, "Opacity");
        var sb = new Storyboard();
        sb.Children.Add(fade);
        if (done != null)
        {
            sb.Completed += (_, _) => done();
        }
        sb.Begin();
    }
}
