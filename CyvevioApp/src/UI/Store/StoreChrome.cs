/*
 * Supplies the store UI's shared visual vocabulary: layout constants, a colour palette, brush
 * factories and a type scale. Colours are built from byte channels, with fractional alpha passed
 * through one clamping helper. The brush factories create a new brush on every call. Material
 * works out an acrylic tint that, mixed with the window background, gives the flat colour a tint
 * would have over MaterialOverBackground. StoreFonts derives font family, line height, spacing and
 * baseline lift from point size alone, and both Style overloads apply them. Label builds a
 * TextBlock and then relies on the TextBlock overload.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Windows.UI.Text;

namespace Cyvevio.App.UI.Store;

internal static class StoreTheme
{
    public const double BarDrop = 22;
    public const double BarHeight = 84;
    public const double CardRadius = 18;
    public const double Gutter = 40;
    public const double ContentMargin = 64;
    public const double WindowWidth = 1280;
    public const double WindowHeight = 800;
    public const double MinWidth = 1040;
    public const double MinHeight = 680;

    public static readonly Color Background = Rgb(23, 25, 29);
    public static readonly Color Card = Rgb(32, 34, 39);
    public static readonly Color CardRaised = Rgb(40, 43, 49);
    public static readonly Color Text = Rgb(245, 246, 248);
    public static readonly Color Muted = Rgb(141, 146, 156);
    public static readonly Color Soft = Rgb(201, 205, 213);
    /// <summary>
    /// Alpha 0.07 becomes round(17.85) = 18.
    /// </summary>
    public static readonly Color Hairline = White(0.07);
    public static readonly Color Ink = Rgb(17, 18, 20);
    public static readonly Color NavText = Rgb(233, 235, 239);
    public static readonly Color ChipText = Rgb(224, 224, 224);

    public static readonly Color Live = Rgb(127, 209, 255);
    public static readonly Color Still = Rgb(110, 231, 160);
    public static readonly Color Premium = Rgb(255, 210, 122);
    public static readonly Color GoldLight = Rgb(255, 231, 173);
    public static readonly Color GoldDark = Rgb(242, 180, 67);
    public static readonly Color GoldInk = Rgb(43, 29, 0);

    public static readonly Color GlassFill = Rgba(28, 30, 36, 0.55);
    public static readonly Color GlassFillSolid = Rgba(40, 43, 50, 0.7);

    public static readonly Color[] Spectrum =
    {
        Rgb(219, 64, 84), Rgb(230, 128, 51), Rgb(224, 194, 61),
        Rgb(64, 179, 107), Rgb(56, 140, 214), Rgb(128, 82, 214),
    };

    /// <summary>
    /// The base colour that Material blends its tint over before backing out the window background.
    /// </summary>
    public static readonly Color MaterialOverBackground = Rgb(29, 31, 33);

    public static Color Rgb(byte r, byte g, byte b) => Color.FromArgb(255, r, g, b);

    public static Color Rgba(byte r, byte g, byte b, double a) => Color.FromArgb(A(a), r, g, b);

    public static Color White(double a) => Color.FromArgb(A(a), 255, 255, 255);

    public static Color Black(double a) => Color.FromArgb(A(a), 0, 0, 0);

    /// <summary>
    /// Keeps the RGB channels of c and replaces only its alpha.
    /// </summary>
    public static Color WithAlpha(Color c, double a) => Color.FromArgb(A(a), c.R, c.G, c.B);

    /// <summary>
    /// Clamps to 0–1 before scaling, so out-of-range input saturates rather than wrapping the byte.
    /// For example, 0.55 gives round(140.25) = 140, and 1.5 gives 255.
    /// </summary>
    private static byte A(double a) => (byte)Math.Round(Math.Clamp(a, 0, 1) * 255);

    public static SolidColorBrush Brush(Color c) => new(c);

    /// <summary>
    /// A diagonal gradient from GoldLight at the top-left to GoldDark at the bottom-right.
    /// </summary>
    public static LinearGradientBrush Gold() => new()
    {
        StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(1, 1),
        GradientStops = { new GradientStop { Color = GoldLight, Offset = 0 }, new GradientStop { Color = GoldDark, Offset = 1 } },
    };

    /// <summary>
    /// Adds the (colour, offset) pairs as stops, top to bottom, in the order given. An empty call
    /// gives a brush with no stops.
    /// </summary>
    public static LinearGradientBrush Vertical(params (Color, double)[] stops)
    {
        var b = new LinearGradientBrush
        {
            StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(0, 1),
        };
        foreach (var (c, o) in stops) b.GradientStops.Add(new GradientStop { Color = c, Offset = o });
        return b;
    }

    /// <summary>
    /// The same as Vertical, but the gradient runs left to right.
    /// </summary>
    public static LinearGradientBrush Horizontal(params (Color, double)[] stops)
    {
        var b = new LinearGradientBrush
        {
            StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(1, 0),
        };
        foreach (var (c, o) in stops) b.GradientStops.Add(new GradientStop { Color = c, Offset = o });
        return b;
    }

    /// <summary>
    /// A tinted material panel. Where the renderer can blur, this is a real Acrylic
    /// brush; elsewhere it falls back to the equivalent flat tint.
    /// </summary>
    public static Brush Material(Color? tint = null, double through = 0)
    {
        // A null tint becomes transparent black. Then a is 0, and Flatten reduces to (x -
        // through·bg) / (1 - through).
        tint ??= Black(0);
        var a = tint.Value.A / 255.0;

        // Solves for the tint T where T·(1-through) + bg·through equals x blended with f at alpha
        // a. With no tint and through 0.5, the red channel is (29 - 0.5·23) / 0.5 = 35, and the
        // whole colour comes out as (35, 37, 37).
        double Flatten(double x, double f, double bg) =>
            (x * (1 - a) + f * a - through * bg) / (1 - through);

        // The solved value can leave the byte range when through is high, so each channel is
        // rounded and then clamped to 0–255.
        Color wouldHave = Color.FromArgb(255,
            (byte)Math.Clamp(Math.Round(Flatten(MaterialOverBackground.R, tint.Value.R, Background.R)), 0, 255),
            (byte)Math.Clamp(Math.Round(Flatten(MaterialOverBackground.G, tint.Value.G, Background.G)), 0, 255),
            (byte)Math.Clamp(Math.Round(Flatten(MaterialOverBackground.B, tint.Value.B, Background.B)), 0, 255));

        // The tint is solved so that TintOpacity of 1 - through lets exactly the fraction through
        // show the backdrop. The fallback uses the same colour, so a flat fallback matches.
        return new AcrylicBrush
        {
            TintColor = wouldHave,
            TintOpacity = 1 - through,
            TintLuminosityOpacity = 0,
            FallbackColor = wouldHave,
        };
    }
}

/// <summary>
/// The Spec Kit's type scale. Text is Inter at every size; Display is the optical
/// Inter Display the kit switches to at 20 points and up.
/// </summary>
internal static class StoreFonts
{
    /// <summary>
    /// Each font loads from the app package, with the family name after the '#'.
    /// </summary>
    public static readonly FontFamily Text = new("ms-appx:///Assets/Fonts/InterVariable.ttf#Inter Variable");
    public static readonly FontFamily Display = new("ms-appx:///Assets/Fonts/InterDisplayVariable.ttf#Inter Display Variable");

    public static readonly FontWeight Light = Microsoft.UI.Text.FontWeights.Light;
    public static readonly FontWeight Regular = Microsoft.UI.Text.FontWeights.Normal;
    public static readonly FontWeight Medium = Microsoft.UI.Text.FontWeights.Medium;
    public static readonly FontWeight Semibold = Microsoft.UI.Text.FontWeights.SemiBold;
    public static readonly FontWeight Bold = Microsoft.UI.Text.FontWeights.Bold;
    public static readonly FontWeight Heavy = Microsoft.UI.Text.FontWeights.ExtraBold;
    public static readonly FontWeight Black = Microsoft.UI.Text.FontWeights.Black;

    public static FontFamily For(double size) => size >= 20 ? Display : Text;

    /// <summary>
    /// Subtracting 0.001 keeps a product that lands on a whole number, or a hair above one, from
    /// rounding up a pixel. 13 gives ceil(15.508) = 16, and 20 gives 24.
    /// </summary>
    public static double LineHeight(double size) =>
        Math.Ceiling(size * (size >= 20 ? 1.19 : 1.193) - 0.001);

    /// <summary>
    /// How far text is lifted on its line; zero at 13 and below.
    /// </summary>
    public static double BaselineLift(double size) =>
        size > 13 ? (size - 13) * 0.25 : 0;

    /// <summary>
    /// Letter-spacing in thousandths of an em.
    /// </summary>
    public static int Tracking(double points, double size) => (int)Math.Round(points / size * 1000);

    /// <summary>
    /// Extra character spacing for bold text below display size.
    /// </summary>
    public static int WidthTrim(double size, FontWeight weight) =>
        size < 20 && weight.Weight >= 700 ? 20 : 0;

    /// <summary>
    /// Weight defaults to Regular. A null colour leaves Foreground inherited. Tracking is in points
    /// and is converted by Style.
    /// </summary>
    public static TextBlock Label(string text, double size, FontWeight? weight = null,
                                  Color? color = null, double tracking = 0,
                                  int maxLines = 1,
                                  Microsoft.UI.Xaml.TextAlignment align = Microsoft.UI.Xaml.TextAlignment.Left)
    {
        var t = new TextBlock { Text = text };
        Style(t, size, weight ?? Regular, tracking);
        if (color is { } c) t.Foreground = new SolidColorBrush(c);
        t.TextAlignment = align;
        t.MaxLines = maxLines;
        // One line never wraps. More lines wrap at word boundaries up to MaxLines, and overflow is
        // ellipsised either way.
        t.TextWrapping = maxLines == 1
            ? Microsoft.UI.Xaml.TextWrapping.NoWrap
            : Microsoft.UI.Xaml.TextWrapping.WrapWholeWords;
        t.TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis;
        return t;
    }

    /// <summary>
    /// Spacing is the tracking converted to thousandths of an em, plus WidthTrim. At 14 points bold
    /// with 0.5 tracking, that is round(35.7) + 20 = 56.
    /// </summary>
    public static void Style(TextBlock t, double size, FontWeight weight, double tracking = 0)
    {
        t.FontFamily = For(size);
        t.FontSize = size;
        t.FontWeight = weight;
        t.CharacterSpacing = Tracking(tracking, size) + WidthTrim(size, weight);
        t.LineHeight = LineHeight(size);
        // BlockLineHeight makes every line use exactly LineHeight, whatever glyphs it holds.
        t.LineStackingStrategy = Microsoft.UI.Xaml.LineStackingStrategy.BlockLineHeight;
        t.TextLineBounds = Microsoft.UI.Xaml.TextLineBounds.Full;
        t.OpticalMarginAlignment = Microsoft.UI.Xaml.OpticalMarginAlignment.None;
        // Turning off text scaling stops the system text-size setting from resizing text away from
        // the metrics computed here.
        t.IsTextScaleFactorEnabled = false;

        var lift = BaselineLift(size);
        // A negative Y moves the text up: 17 points lifts it by 1. Passing null replaces any
        // existing RenderTransform, including one set earlier by another Style call.
        t.RenderTransform = lift > 0 ? new Microsoft.UI.Xaml.Media.TranslateTransform { Y = -lift } : null;
    }

    /// <summary>
    /// Controls get the same family, size, weight and spacing rules. Line height and baseline lift
    /// are applied only to TextBlock.
    /// </summary>
    public static void Style(Microsoft.UI.Xaml.Controls.Control c, double size, FontWeight weight, double tracking = 0)
    {
        c.FontFamily = For(size);
        c.FontSize = size;
        c.FontWeight = weight;
        c.CharacterSpacing = Tracking(tracking, size) + WidthTrim(size, weight);
        c.IsTextScaleFactorEnabled = false;
    }
}
