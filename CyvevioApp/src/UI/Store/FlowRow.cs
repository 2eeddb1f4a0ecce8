/*
 * Lays out children left to right and starts a new line whenever the next child would pass the
 * available width. Measure and arrange use the same line-breaking rule, so the positions chosen in
 * arrange match the size reported by measure.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Cyvevio.App.UI.Store;

/// <summary>
/// Wrapping row of fixed-size chips: measures children at their desired size, breaks lines when a
/// chip would overflow the offered width.
/// </summary>
internal sealed class FlowRow : Panel
{
    public double Spacing { get; init; } = 8;

    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size available)
    {
        double x = 0, y = 0, lineH = 0, w = 0;
        foreach (UIElement c in Children)
        {
            // Each child is measured with unbounded space so it reports its natural size; children
            // are never shrunk to fit.
            c.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            var d = c.DesiredSize;
            // The x > 0 guard keeps a child wider than the row alone on its own line instead of
            // leaving an empty line before it. Example: width 100, chips 40 wide, spacing 8: x
            // goes 0 → 48 → 96, and the third chip wraps because 96 + 40 > 100.
            if (x > 0 && x + d.Width > available.Width) { x = 0; y += lineH + Spacing; lineH = 0; }
            x += d.Width + Spacing;
            // The trailing spacing is subtracted, so in the example above the row width is 88, not
            // 96.
            w = Math.Max(w, x - Spacing);
            lineH = Math.Max(lineH, d.Height);
        }
        // When the width is unbounded, the natural row width is reported; otherwise it is capped
        // at the offered width.
        return new Windows.Foundation.Size(double.IsInfinity(available.Width) ? w : Math.Min(w, available.Width), y + lineH);
    }

    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size final)
    {
        double x = 0, y = 0, lineH = 0;
        foreach (UIElement c in Children)
        {
            var d = c.DesiredSize;
            // This repeats the measure rule, but against the final width and the DesiredSize from
            // the last measure pass.
            if (x > 0 && x + d.Width > final.Width) { x = 0; y += lineH + Spacing; lineH = 0; }
            c.Arrange(new Windows.Foundation.Rect(x, y, d.Width, d.Height));
            x += d.Width + Spacing;
            lineH = Math.Max(lineH, d.Height);
        }
        return final;
    }
}
