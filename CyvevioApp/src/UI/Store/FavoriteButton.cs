using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace Cyvevio.App.UI.Store;

/// <summary>A glass circle heart: left of Use on Photos detail, and the same
/// state on the card overlay.</summary>
internal static class FavoriteButton
{
    private static readonly Color On = StoreTheme.Rgb(255, 107, 128);

    public static FrameworkElement Make(StoreContext ctx, string? localId, UiState s, double size = 48)
    {
        // A store item with no local copy can never be starred.
        bool starred = localId != null && s.Wallpapers.Any(w => w.Id == localId && w.Starred);
        // At most five favourites: with five starred, only hearts already on stay active so they
        // can be cleared.
        bool room = s.Wallpapers.Count(w => w.Starred) < AppController.MaxStars;
        var circle = new Grid { Width = size, Height = size };
        circle.Children.Add(new Ellipse { Fill = StoreTheme.Material(StoreTheme.GlassFill) });
        circle.Children.Add(new Ellipse { Stroke = StoreTheme.Brush(StoreTheme.White(0.12)), StrokeThickness = 1 });
        // The unstarred state deliberately shows the Star icon, not an outline heart.
        var heart = StoreIcons.View(starred ? StoreIcon.Heart : StoreIcon.Star, 19, 2, starred ? On : StoreTheme.Text);
        heart.HorizontalAlignment = HorizontalAlignment.Center;
        heart.VerticalAlignment = VerticalAlignment.Center;
        circle.Children.Add(heart);

        var button = new PlainButton(circle, () =>
        {
            if (localId != null) ctx.Actions.ToggleStar(localId);
        }, L.S("store.favorite")) { VerticalAlignment = VerticalAlignment.Center };
        // The tap would do nothing here, so the button is disabled and dimmed instead of hidden,
        // keeping the layout steady.
        if (localId == null || (!starred && !room))
        {
            // Store-only or full rejects the tap, which reads as broken
            // (decorative state renders disabled, not hidden).
            button.IsEnabled = false;
            circle.Opacity = 0.45;
        }
        return button;
    }
}
