/*
 * Builds the library's small UI pieces and commands. These include pill badges, capsule buttons,
 * framed cards, text helpers, and a per-wallpaper context menu. The menu and the share, import and
 * remove helpers read the current state from StoreContext and send changes through ctx.Actions.
 * Remove asks first through a confirmation dialog, and its action and callback run only when the
 * user chooses the primary button.
 */
using System;
using System.Globalization;
using System.Linq;
using Windows.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Cyvevio.Platform.Shell;

namespace Cyvevio.App.UI.Store;

/// <summary>
/// Small reusable pieces of the library (card badges, hover chrome, the rotation row, tiles,
/// context menus). Kept apart from LibraryPage.cs so the page reads as a page.
/// </summary>
static class LibraryParts
{
    public static readonly Color Secondary = StoreTheme.Rgb(174, 179, 188);
    public static readonly Color StillSoft = StoreTheme.Rgb(166, 217, 184);

    /// <summary>
    /// Premium badge: a gold capsule holding the localized label in bold 10-point gold ink,
    /// left-aligned.
    /// </summary>
    public static Border GoldPill() => Capsule.Round(new Border
    {
        Background = StoreTheme.Gold(), Padding = new Thickness(8, 3, 8, 3),
        VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left,
        Child = StoreFonts.Label(L.S("badge.premium"), 10, StoreFonts.Bold, color: StoreTheme.GoldInk, tracking: 0.6, align: TextAlignment.Center),
    });

    /// <summary>
    /// Free badge: the still colour at 15% alpha behind its label in the full still colour.
    /// </summary>
    public static Border FreePill() => Capsule.Round(new Border
    {
        Background = StoreTheme.Brush(StoreTheme.WithAlpha(StoreTheme.Still, 0.15)), Padding = new Thickness(8, 3, 8, 3),
        VerticalAlignment = VerticalAlignment.Center,
        Child = StoreFonts.Label(L.S("badge.free"), 10, StoreFonts.Bold, color: StoreTheme.Still, tracking: 0.6, align: TextAlignment.Center),
    });

    /// <summary>Rounds the plate and the rim laid over it into capsules.</summary>
    public static Grid CapsuleRim(Border plate, Color rim)
    {
        // The plate is rounded before the rim is laid over it.
        Capsule.Round(plate);
        var grow = Rim.Over(plate, rim, 0);
        // The cast relies on Rim.Over putting the rim Border second in the returned grid. The rim
        // is built with radius 0, so it has to be rounded separately to match the plate.
        Capsule.Round((Border)grow.Children[1]);
        return grow;
    }

    /// <summary>Picture of a card or tile: clipped, with the hairline rim and a soft drop.</summary>
    public static FrameworkElement MiniCard(UIElement picture, double radius = 16)
    {
        // The picture sits in a grid with the requested corner radius. The 7% white rim and the
        // 30% black shadow that wrap it use the same radius.
        var clip = new Grid { CornerRadius = new CornerRadius(radius) };
        clip.Children.Add(picture);
        return StoreShadow.Wrap(Rim.Over(clip, StoreTheme.White(0.07), radius), StoreTheme.Black(0.3), 13, 12, radius);
    }

    public static FrameworkElement DashedSlot() => new Microsoft.UI.Xaml.Shapes.Rectangle
    {
        RadiusX = 16, RadiusY = 16,
        Stroke = StoreTheme.Brush(StoreTheme.White(0.18)), StrokeThickness = 1.2,
        StrokeDashArray = new DoubleCollection { 4.166666666666667, 4.166666666666667 },
    };

    public static TextBlock Caption(string text) => StoreFonts.Label(text, 11, StoreFonts.Regular, Secondary, align: TextAlignment.Center);

    public static PlainButton CapsuleButton(string title, Action click, bool primary = false, double height = 38, double fontSize = 13)
    {
        var plate = new Border
        {
            Height = height, Padding = new Thickness(16, 0, 16, 0), CornerRadius = new CornerRadius(height / 2),
            Background = StoreTheme.Brush(primary ? StoreTheme.Text : StoreTheme.White(height >= 40 ? 0.09 : 0.08)),
            Child = Centered(StoreFonts.Label(title, fontSize, primary ? StoreFonts.Bold : StoreFonts.Regular,
                primary ? StoreTheme.Ink : StoreTheme.Text, align: TextAlignment.Center)),
        };
        var host = new PlainButton(plate, click) { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        // While pressed only the plate dims, to 80% opacity.
        host.Pressed += p => plate.Opacity = p ? 0.8 : 1;
        return host;
    }

    /// <summary>Stroke icon, then its one-line name, on a glass capsule.</summary>
    public static PlainButton GlassCapsule(StoreIcon icon, double stroke, string title, Action click, string help = null)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        var glyph = StoreIcons.View(icon, 13, stroke, StoreTheme.Text);
        glyph.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(glyph);
        content.Children.Add(StoreFonts.Label(title, 12, StoreFonts.Regular, StoreTheme.Text, align: TextAlignment.Center));
        var plate = new Border
        {
            Height = 38, Padding = new Thickness(14, 0, 14, 0), CornerRadius = new CornerRadius(19),
            Background = StoreTheme.Material(StoreTheme.GlassFill), Child = content,
        };
        // The rim radius of 19 matches the plate's corner radius, which is half of its 38 height.
        var host = new PlainButton(Rim.Over(plate, StoreTheme.White(0.12), 19), click, help) { VerticalAlignment = VerticalAlignment.Center };
        host.Pressed += p => plate.Opacity = p ? 0.85 : 1;
        return host;
    }

    /// <summary>
    /// Returns the same element so it can be centred inline while it is being built.
    /// </summary>
    public static T Centered<T>(T e) where T : FrameworkElement
    {
        e.HorizontalAlignment = HorizontalAlignment.Center;
        e.VerticalAlignment = VerticalAlignment.Center;
        return e;
    }

    public static Microsoft.UI.Xaml.Shapes.Path Star(double size, Color color) => new()
    {
        Data = SvgPath.Parse("M12 3l2.7 5.6 6.1.9-4.4 4.3 1 6.1L12 17l-5.4 2.9 1-6.1-4.4-4.3 6.1-.9z"),
        Fill = StoreTheme.Brush(color), Width = size, Height = size, Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill,
    };

    /// <summary>
    /// Only 0, 60 and 1440 have their own wording. Any other count, such as 30, goes into the
    /// per-minute format string.
    /// </summary>
    public static string Interval(int minutes) => minutes switch
    {
        0 => L.S("rotation.every.launch"),
        60 => L.S("rotation.every.hour"),
        1440 => L.S("rotation.every.day"),
        _ => L.F("rotation.every.min", minutes),
    };

    /// <summary>"Display 1" etc., by the screen's place in the list.</summary>
    public static string ScreenName(UiState s, UiScreen screen) =>
        L.F("win.menu.screen", s.Screens.ToList().IndexOf(screen) + 1, screen.Name);

    /// <summary>
    /// An empty string is returned unchanged. Only the first character is upper-cased, using the
    /// current culture's rules.
    /// </summary>
    public static string CapitalizedFirst(string s) => s.Length == 0 ? s : char.ToUpper(s[0], CultureInfo.CurrentCulture) + s[1..];

    /// <summary>
    /// Fire-and-forget async void. Without a XamlRoot, meaning the anchor is not in a live tree,
    /// nothing is shown and yes never runs.
    /// </summary>
    public static async void Confirm(FrameworkElement anchor, string title, string text, string action, Action yes)
    {
        if (anchor.XamlRoot is null) return;
        var dialog = new ContentDialog
        {
            XamlRoot = anchor.XamlRoot, RequestedTheme = ElementTheme.Dark, Title = title,
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = action, CloseButtonText = L.S("action.cancel"), DefaultButton = ContentDialogButton.Close,
        };
        // If ShowAsync throws, the exception is swallowed and yes is not called.
        try { if (await dialog.ShowAsync() == ContentDialogResult.Primary) yes(); }
        catch (Exception) { /* only one dialog at a time in WinUI */ }
    }

    public static void Share(StoreContext ctx, string id, string title)
    {
        // The Win32 handle of the store window lets the file dialog attach to it.
        var window = WinRT.Interop.WindowNative.GetWindowHandle(ctx.Window);
        // The suggested file name is the wallpaper title plus the package extension. A null result
        // skips the export.
        var dest = Dialogs.SaveFile(window, L.S("win.action.share"), title + ".livewallpaper", "livewallpaper",
            (L.S("win.menu.import.filter"), "*.livewallpaper"));
        if (dest is not null) ctx.Actions.Export(id, dest);
    }

    public static void Import(StoreContext ctx)
    {
        var window = WinRT.Interop.WindowNative.GetWindowHandle(ctx.Window);
        var source = Dialogs.OpenFile(window, L.S("win.menu.import"),
            (L.S("win.menu.import.filter"), "*.livewallpaper;*.mp4;*.mov;*.m4v;*.png;*.jpg;*.jpeg;*.heic;*.heif"));
        if (source is not null) ctx.Actions.Import(source);
    }

    public static void Remove(StoreContext ctx, FrameworkElement anchor, UiWallpaper w, Action done = null)
    {
        // Built-in entries are removed from the library, while imported ones are deleted, and the
        // button and message text differ to match.
        var action = L.S(w.BuiltIn ? "win.action.removeFromLibrary" : "action.delete");
        Confirm(anchor, w.Title, L.S(w.BuiltIn ? "win.store.remove.builtIn" : "win.store.remove.import"), action, () =>
        {
            // Removal and the optional done callback happen only after the user confirms.
            ctx.Actions.Remove(w.Id);
            done?.Invoke();
        });
    }

    public static MenuFlyout EntryMenu(StoreContext ctx, string id, FrameworkElement anchor, bool withRotate = true)
    {
        var menu = new MenuFlyout();
        // Items are rebuilt each time the menu opens, so labels and enabled states follow the
        // latest state. If the state is null or the id is no longer listed, the menu opens empty.
        menu.Opening += (_, _) =>
        {
            menu.Items.Clear();
            var state = ctx.State;
            if (state is null || state.Wallpapers.FirstOrDefault(x => x.Id == id) is not { } w) return;

            var use = new MenuFlyoutItem { Text = L.S("store.use") };
            use.Click += (_, _) => ctx.Actions.Pick(id, null);
            menu.Items.Add(use);

            // The per-screen submenu appears only with two or more screens.
            if (state.Screens.Count > 1)
            {
                var sub = new MenuFlyoutSubItem { Text = L.S("store.useOn") };
                foreach (var screen in state.Screens)
                {
                    var item = new MenuFlyoutItem { Text = ScreenName(state, screen) };
                    // The device is copied per iteration so each item picks its own screen.
                    var device = screen.Device;
                    item.Click += (_, _) => ctx.Actions.Pick(id, device);
                    sub.Items.Add(item);
                }
                menu.Items.Add(sub);
            }

            // At most five pinned; unpinning is always allowed.
            var locked = !w.Starred && state.Wallpapers.Count(x => x.Starred) >= AppController.MaxStars;
            var star = new MenuFlyoutItem { Text = w.Starred ? L.S("win.action.unpin") : locked ? L.F("win.menuFull", AppController.MaxStars) : L.S("win.action.pin"), IsEnabled = !locked };
            star.Click += (_, _) => ctx.Actions.ToggleStar(id);
            menu.Items.Add(star);

            // Playlists get no rotate entry. For a single wallpaper it opens the rotation sheet
            // seeded with just this id and no screens.
            if (withRotate && !Cyvevio.Core.Stills.Playlist.IsPlaylist(w.Id))
            {
                var rotate = new MenuFlyoutItem { Text = L.S("store.rotateWith") };
                rotate.Click += (_, _) => StoreRotation.Open(ctx, null, [id], null);
                menu.Items.Add(rotate);
            }

            var lock_ = new MenuFlyoutItem { Text = L.S("win.lockscreen.use") };
            ToolTipService.SetToolTip(lock_, L.S("win.lockscreen.use.help"));
            // The banner is shown right after the request is sent, without waiting for it to
            // finish.
            lock_.Click += (_, _) => { ctx.Actions.UseOnLockScreen(id); ctx.Banner(L.S("win.store.lockscreen.working")); };
            menu.Items.Add(lock_);

            // Share is offered only for shareable entries and saves through the same export path.
            if (w.Shareable)
            {
                var share = new MenuFlyoutItem { Text = L.S("store.share") };
                share.Click += (_, _) => Share(ctx, id, w.Title);
                menu.Items.Add(share);
            }

            menu.Items.Add(new MenuFlyoutSeparator());
            // The remove label follows the same built-in versus imported split as the
            // confirmation.
            var remove = new MenuFlyoutItem { Text = L.S(w.BuiltIn ? "win.action.removeFromLibrary" : "images.action.remove") };
            remove.Click += (_, _) => Remove(ctx, anchor, w);
            menu.Items.Add(remove);
        };
        return menu;
    }
}
