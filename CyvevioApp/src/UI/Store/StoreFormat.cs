using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Cyvevio.App.UI.Store;

/// <summary>
/// Terse number formatting shared by the card badges.
/// </summary>
internal static class StoreFormat
{
    /// <summary>Resolution line rounded to a name, e.g. "3840 × 2160" → "4K".</summary>
    public static string Resolution(int width, int height)
    {
        // Uses the longest side, so portrait images get the same name; e.g. 2160×3840 → "4K".
        int longest = Math.Max(width, height);
        return longest switch
        {
            >= 6000 => "6K",
            >= 5000 => "5K",
            >= 3800 => "4K",
            >= 2500 => "2.5K",
            >= 1900 => "1080p",
            _ => $"{width}×{height}",
        };
    }

    /// <summary>Time remaining until a moment ("2 h 10 min"); floors at a minute.</summary>
    public static string Duration(DateTimeOffset until, DateTimeOffset? now = null)
    {
        // Rounds partial minutes up, then floors at 1, so a moment already past still reads "1
        // min". E.g. 129.2 minutes → 130 → "2 h 10 min"; exactly 120 → "2 h".
        int minutes = Math.Max(1, (int)Math.Ceiling((until - (now ?? DateTimeOffset.Now)).TotalMinutes));
        if (minutes < 60)
            return $"{minutes} min";
        int hours = minutes / 60,
            rest = minutes % 60;
        return rest == 0 ? $"{hours} h" : $"{hours} h {rest} min";
    }
}

/// <summary>
/// The store's pill-shaped surfaces. Corner radius is resolved at layout time to half
/// the shortest side — i.e. always semicircles.
/// </summary>
internal static class Capsule
{
    public static T Round<T>(T element)
        where T : FrameworkElement
    {
        // Recomputed on every size change; nothing is applied before the first layout.
        element.SizeChanged += (_, _) =>
        {
            // Half the shorter side gives semicircular ends; e.g. 80×30 → radius 15.
            var radius = new CornerRadius(Math.Max(0, Math.Min(element.ActualWidth, element.ActualHeight) / 2));
            // CornerRadius is declared separately on each of these types, so each needs its own
            // case; any other element type is left square.
            switch (element)
            {
                case Border border:
                    border.CornerRadius = radius;
                    break;
                case Grid grid:
                    grid.CornerRadius = radius;
                    break;
                case StackPanel stack:
                    stack.CornerRadius = radius;
                    break;
                case Control control:
                    control.CornerRadius = radius;
                    break;
            }
        };
        return element;
    }
}
