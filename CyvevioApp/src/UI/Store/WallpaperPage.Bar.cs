using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Cyvevio.App.UI.Store;

internal sealed partial class WallpaperPage
{
    // The action bar floating over the bottom of the frame, as one glass capsule: where the
    // choice lands (only with more than one screen), the main action, then the favorite and,
    // for an installed wallpaper, its menu. A user image has only the first two.
    FrameworkElement Bar(UiState s, UiWallpaper entry, UiCatalogItem record, bool locked)
    {
        var img = entry == null && !_isRecord ? s.Images?.FirstOrDefault(i => i.Id == _arg) : null;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        if (s.Screens.Count > 1) row.Children.Add(ScreenMenu(s));
        row.Children.Add(MainAction(s, entry, record, locked, img));
        if (entry != null)
        {
            row.Children.Add(Favorite(s, entry));
            // The entry menu acts on installed wallpapers only; for anything else it would open
            // empty.
            if (s.Wallpapers.Any(w => w.Id == entry.Id)) row.Children.Add(More(entry.Id));
        }
        var plate = new Border
        {
            Padding = new Thickness(8), CornerRadius = new CornerRadius(29),
            Background = StoreTheme.Material(StoreTheme.Rgba(22, 24, 29, 0.6)), Child = row,
        };
        return Rim.Over(plate, StoreTheme.White(0.12), 29);
    }
}
