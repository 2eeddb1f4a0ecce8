/*
 * Maps each StoreIcon to stroke path data drawn in a 24 × 24 coordinate box and turns it into a
 * scaled, non-interactive view. View parses the data into a Path, places it on a 24 × 24 Canvas
 * and wraps that in a Viewbox. Recolor relies on exactly that Viewbox, Canvas and single Path
 * nesting to change the colour of an existing view in place.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using WColor = Windows.UI.Color;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Cyvevio.App.UI.Store;

/// <summary>
/// The store's line icons as static outline path data, recolorable in place.
/// </summary>
internal static class StoreIcons
{
    /// <summary>
    /// All coordinates assume the 24 × 24 canvas built in View. Heart and HeartFill share one
    /// outline, and only Filled tells them apart. Any value not listed yields an empty string,
    /// which View passes to SvgPath.Parse as is.
    /// </summary>
    public static string Svg(StoreIcon icon) =>
        icon switch
        {
            StoreIcon.Search => "M11 4a7 7 0 1 0 0.01 0zM20 20l-3.5-3.5",
            StoreIcon.Screens => "M4 4h16a2 2 0 0 1 2 2v9a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2zM8 21h8M12 17v4",
            StoreIcon.Gear => "M10.16 4.63L10.61 2.1L13.39 2.1L13.84 4.63L15.91 5.49L18.02 4.01L19.99 5.98L18.51 8.09L19.37 10.16L21.9 10.61L21.9 13.39L19.37 13.84L18.51 15.91L19.99 18.02L18.02 19.99L15.91 18.51L13.84 19.37L13.39 21.9L10.61 21.9L10.16 19.37L8.09 18.51L5.98 19.99L4.01 18.02L5.49 15.91L4.63 13.84L2.1 13.39L2.1 10.61L4.63 10.16L5.49 8.09L4.01 5.98L5.98 4.01L8.09 5.49zM12 9a3 3 0 1 0 0.01 0z",
            StoreIcon.Heart or StoreIcon.HeartFill => "M12 20s-7-4.4-7-10a4 4 0 0 1 7-2.6A4 4 0 0 1 19 10c0 5.6-7 10-7 10z",
            StoreIcon.Share => "M12 3v12M7 8l5-5 5 5M5 13v6a2 2 0 0 0 2 2h10a2 2 0 0 0 2-2v-6",
            StoreIcon.Back => "M15 5l-7 7 7 7",
            StoreIcon.Forward => "M9 5l7 7-7 7",
            StoreIcon.Plus => "M12 5v14M5 12h14",
            StoreIcon.Lock => "M7 11h10a2 2 0 0 1 2 2v6a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2v-6a2 2 0 0 1 2-2zM8 11V7a4 4 0 0 1 8 0v4",
            StoreIcon.Check => "M5 12l5 5 9-10",
            StoreIcon.Trash => "M4 7h16M10 11v6M14 11v6M6 7l1 13h10l1-13M9 7V4h6v3",
            StoreIcon.Grid => "M4.5 3h4a1.5 1.5 0 0 1 1.5 1.5v4A1.5 1.5 0 0 1 8.5 10h-4A1.5 1.5 0 0 1 3 8.5v-4A1.5 1.5 0 0 1 4.5 3zM15.5 3h4A1.5 1.5 0 0 1 21 4.5v4a1.5 1.5 0 0 1-1.5 1.5h-4A1.5 1.5 0 0 1 14 8.5v-4A1.5 1.5 0 0 1 15.5 3zM4.5 14h4a1.5 1.5 0 0 1 1.5 1.5v4A1.5 1.5 0 0 1 8.5 21h-4A1.5 1.5 0 0 1 3 19.5v-4A1.5 1.5 0 0 1 4.5 14zM15.5 14h4a1.5 1.5 0 0 1 1.5 1.5v4a1.5 1.5 0 0 1-1.5 1.5h-4a1.5 1.5 0 0 1-1.5-1.5v-4a1.5 1.5 0 0 1 1.5-1.5z",
            StoreIcon.Video => "M5 5h14a2 2 0 0 1 2 2v10a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V7a2 2 0 0 1 2-2zM10 9l5 3-5 3z",
            StoreIcon.Devices => "M3.5 4h10A1.5 1.5 0 0 1 15 5.5v7a1.5 1.5 0 0 1-1.5 1.5h-10A1.5 1.5 0 0 1 2 12.5v-7A1.5 1.5 0 0 1 3.5 4zM16.5 9h4A1.5 1.5 0 0 1 22 10.5v8a1.5 1.5 0 0 1-1.5 1.5h-4a1.5 1.5 0 0 1-1.5-1.5v-8A1.5 1.5 0 0 1 16.5 9z",
            StoreIcon.Upload => "M12 16V4M7 9l5-5 5 5M4 16v3a1 1 0 0 0 1 1h14a1 1 0 0 0 1-1v-3",
            StoreIcon.CloudOff => "M7 18a4 4 0 0 1-.5-8A6 6 0 0 1 18 9a4 4 0 0 1-1 9M4 4l16 16",
            StoreIcon.Copy => "M5.5 4h7a1.5 1.5 0 0 1 1.5 1.5v9a1.5 1.5 0 0 1-1.5 1.5h-7A1.5 1.5 0 0 1 4 14.5v-9A1.5 1.5 0 0 1 5.5 4zM11.5 8h7a1.5 1.5 0 0 1 1.5 1.5v9a1.5 1.5 0 0 1-1.5 1.5h-7a1.5 1.5 0 0 1-1.5-1.5v-9A1.5 1.5 0 0 1 11.5 8z",
            StoreIcon.Close => "M6 6l12 12M18 6L6 18",
            StoreIcon.Rotate => "M4 12a8 8 0 0 1 14-5.3L20 9M20 4v5h-5M20 12a8 8 0 0 1-14 5.3L4 15M4 20v-5h5",
            StoreIcon.Sliders => "M4 7h10M18 7h2M4 17h4M12 17h8M16 5v4M10 15v4",
            StoreIcon.Star => "M12 3.1L14.41 9.28L21.04 9.66L15.9 13.87L17.58 20.29L12 16.7L6.42 20.29L8.1 13.87L2.96 9.66L9.59 9.28z",
            StoreIcon.GemStroke => "M7 4h10l4 5-9 11L3 9zM3 9h18M10 4L8 9l4 11 4-11-2-5",
            StoreIcon.PlanCircle => "M12 3a9 9 0 1 0 0.01 0z",
            _ => "",
        };

    /// <summary>
    /// HeartFill is the only icon whose Path also gets a Fill, painted with the same brush as its
    /// stroke.
    /// </summary>
    public static bool Filled(StoreIcon icon) => icon == StoreIcon.HeartFill;

    /// <summary>A <c>size</c>px icon, text-colored unless a color is given.</summary>
    public static FrameworkElement View(
        StoreIcon icon,
        double size = 17,
        double stroke = 1.8,
        WColor? color = null
    )
    {
        // One brush serves both stroke and fill, so a filled icon's outline and interior always
        // match.
        var brush = new SolidColorBrush(color ?? StoreTheme.Text);
        // Round caps and joins soften the ends and corners of open strokes such as the Back
        // chevron and the Close cross.
        var path = new Path
        {
            Data = SvgPath.Parse(Svg(icon)),
            Stroke = brush,
            StrokeThickness = stroke,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Fill = Filled(icon) ? brush : null,
        };
        // The Canvas pins the path to the 24-unit grid its coordinates use. The Viewbox with
        // Stretch.Fill then scales that grid to size; for example, size 17 gives a scale of 17/24
        // ≈ 0.71, which thins the stroke in proportion. Hit testing is off so pointer input
        // reaches whatever hosts the icon.
        var canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(path);
        return new Viewbox
        {
            Width = size,
            Height = size,
            Stretch = Stretch.Fill,
            Child = canvas,
            IsHitTestVisible = false,
        };
    }

    /// <summary>Swap the foreground of an existing icon view in place.</summary>
    public static void Recolor(FrameworkElement view, WColor color)
    {
        // Matches only the exact structure View builds, a Viewbox whose Canvas holds one Path. Any
        // other element is left unchanged without error.
        if (
            view is Viewbox { Child: Canvas { Children: [Path path] } }
            && new SolidColorBrush(color) is var brush
        )
        {
            path.Stroke = brush;
            // Fill is non-null only for filled icons, so outline icons stay hollow after a
            // recolour.
            if (path.Fill != null)
                path.Fill = brush;
        }
    }
}
