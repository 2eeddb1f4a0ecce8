/*
 * Builds loading placeholders. Skeleton is a translucent rounded panel with a clipped gradient
 * band that sweeps left to right on a looping storyboard. The storyboard is rebuilt whenever the
 * panel's size changes and stopped when the panel is unloaded. SkeletonCard layers one Skeleton
 * under two short bars to imitate a card's caption.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;

namespace Cyvevio.App.UI.Store;

/// <summary>
/// A card-shaped placeholder with a glass sheen that glides across it.
/// </summary>
internal sealed class Skeleton : Grid
{
    public Skeleton(double radius = 0)
    {
        Background = StoreTheme.Brush(StoreTheme.White(0.05));
        CornerRadius = new CornerRadius(radius);

        // The band fades horizontally from clear to faint white and back. Left alignment keeps its
        // resting position at x = 0, so the transform's offset alone decides where it sits.
        var band = new Rectangle
        {
            Fill = StoreTheme.Horizontal(
                (StoreTheme.White(0.0), 0.0),
                (StoreTheme.White(0.07), 0.5),
                (StoreTheme.White(0.0), 1.0)
            ),
            HorizontalAlignment = HorizontalAlignment.Left,
            IsHitTestVisible = false,
        };
        var move = new TranslateTransform();
        band.RenderTransform = move;
        Children.Add(band);

        // Without this clip the band would draw past the panel's edges while it is offscreen at
        // either end of the sweep.
        var clip = new RectangleGeometry();
        Clip = clip;

        Storyboard? storyboard = null;
        SizeChanged += (_, e) =>
        {
            // The band is 60% of the width but at least 120 px. The animation simplifies to From =
            // -bandWidth and To = w. For example, w = 300 gives bandWidth 180, so X sweeps from
            // -180 (just off the left edge) to 300 (just off the right edge).
            double w = e.NewSize.Width,
                bandWidth = Math.Max(w * 0.6, 120);
            band.Width = bandWidth;
            band.Height = e.NewSize.Height;
            clip.Rect = new Windows.Foundation.Rect(0, 0, w, e.NewSize.Height);

            // Each resize starts a fresh storyboard with the new distances, so the previous one is
            // stopped first rather than left running alongside it.
            storyboard?.Stop();
            var anim = new DoubleAnimation
            {
                From = (w - bandWidth) / 2 - (w + bandWidth) / 2,
                To = (w - bandWidth) / 2 + (w + bandWidth) / 2,
                Duration = TimeSpan.FromSeconds(1.4),
                RepeatBehavior = RepeatBehavior.Forever,
            };
            Storyboard.SetTarget(anim, move);
            Storyboard.SetTargetProperty(anim, "X");
            storyboard = new Storyboard();
            storyboard.Children.Add(anim);
            storyboard.Begin();
        };
        // Stops the endless animation once the panel leaves the visual tree.
        Unloaded += (_, _) => storyboard?.Stop();
    }
}

/// <summary>
/// The loading stand-in for a result card. Build a page's worth and fill them in when
/// the data arrives — never show a bare spinner where content used to be.
/// </summary>
internal static class SkeletonCard
{
    public static Grid Make()
    {
        var card = new Grid();
        // Radius 18 rounds the card's sheen layer; the text bars added next sit at its
        // bottom-left, inset 14 px.
        card.Children.Add(new Skeleton(18));
        StackPanel text = new() { Spacing = 6, Margin = new Thickness(14), VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Left };
        text.Children.Add(new Border { Width = 120, Height = 10, CornerRadius = new CornerRadius(5), Background = StoreTheme.Brush(StoreTheme.White(0.08)) });
        text.Children.Add(new Border { Width = 80, Height = 8, CornerRadius = new CornerRadius(4), Background = StoreTheme.Brush(StoreTheme.White(0.06)) });
        card.Children.Add(text);
        return card;
    }
}
