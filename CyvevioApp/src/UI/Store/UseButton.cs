/*
 * Builds the one call-to-action control for a catalog item, testing states in a fixed order and
 * returning on the first match: installing shows a spinner, on screen shows a check label, locked
 * shows a gold unlock button, and anything else gets the primary Use button.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Cyvevio.App.UI.Store;

/// <summary>Every state, one button.</summary>
internal static class UseButton
{
    public static FrameworkElement Make(StoreContext ctx, UiCatalogItem item, UiState s, double height = 48)
    {
        if (CatalogStore.IsInstalling(item, s))
        {
            // The vertical margin centers the 20-pixel ring in the requested height, so it takes
            // the same room as a button: height 48 gives (48 - 20) / 2 = 14 above and below.
            return new ProgressRing
            {
                IsActive = true,
                Width = 20,
                Height = 20,
                Margin = new Thickness(30, (height - 20) / 2, 30, (height - 20) / 2),
                Foreground = StoreTheme.Brush(StoreTheme.Text),
            };
        }
        if (CatalogStore.IsOnScreen(item, s))
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(StoreIcons.View(StoreIcon.Check, 13, 2.6, StoreTheme.Still));
            var label = StoreFonts.Label(L.S("store.onScreen"), 14, StoreFonts.Semibold, StoreTheme.Still,
                0, 1, Microsoft.UI.Xaml.TextAlignment.Left);
            label.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(label);
            // No click handler is attached, so this state reads as a status rather than an action.
            return Capsule.Round(new Border
            {
                Height = height,
                Padding = new Thickness(20, 0, 20, 0),
                Background = StoreTheme.Brush(StoreTheme.WithAlpha(StoreTheme.Still, 0.14)),
                Child = row,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        if (CatalogStore.IsLocked(item, s))
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(StoreIcons.View(StoreIcon.Lock, 13, 2.2, StoreTheme.GoldInk));
            var label = StoreFonts.Label(L.S("store.unlock"), 13, StoreFonts.Bold, StoreTheme.GoldInk,
                0, 1, Microsoft.UI.Xaml.TextAlignment.Left);
            label.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(label);
            // Locked and plain items both call CatalogStore.Use; only the styling differs here.
            return StoreButtons.Gold(row, () => CatalogStore.Use(ctx, item), height);
        }
        // Heights of 48 or more pass the larger size values, 15 and 24, instead of 14 and 22.
        bool large = height >= 48;
        var button = StoreButtons.Primary(L.S("store.use"), () => CatalogStore.Use(ctx, item), height, large ? 15 : 14, large ? 24 : 22);
        // While s.Catalog.Installing holds any value, Use is disabled and dimmed rather than
        // hidden.
        if (s.Catalog.Installing != null)
        {
            button.IsEnabled = false;
            button.Opacity = 0.5;
        }
        return button;
    }
}
