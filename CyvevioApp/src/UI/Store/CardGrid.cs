/*
 * Lays its children out row by row in a fixed number of equal-width columns, and each cell's
 * height is its width divided by Ratio. Measure and arrange both get the cell size from Cell, so
 * each child is measured at the size it is later placed at.
 */
using System;
using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Cyvevio.App.UI.Store;

/// <summary>
/// The Explore wall: uniform columns, each cell at a fixed aspect ratio.
/// </summary>
sealed class CardGrid : Panel
{
    public int Columns { get; init; } = 6;
    public double Spacing { get; init; } = 14;
    public double Ratio { get; init; } = 1.6;

    private (double W, double H) Cell(double width)
    {
        // Example: a width of 1152 with six columns and spacing 14 gives (1152 − 70) / 6 ≈ 180.3
        // wide and ≈ 112.7 tall at ratio 1.6. The width is clamped at zero when the gaps alone
        // exceed the width.
        var w = Math.Max(0, (width - Spacing * (Columns - 1)) / Columns);
        return (w, w / Ratio);
    }

    protected override Size MeasureOverride(Size available)
    {
        // An unbounded width falls back to 1152 both here and in the returned width.
        var (w, h) = Cell(double.IsInfinity(available.Width) ? 1152 : available.Width);
        foreach (UIElement child in Children)
            child.Measure(new Size(w, h));
        // Ceiling division: seven children in six columns make two rows.
        var rows = (Children.Count + Columns - 1) / Columns;
        return new Size(double.IsInfinity(available.Width) ? 1152 : available.Width,
            rows == 0 ? 0 : rows * h + (rows - 1) * Spacing);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var (w, h) = Cell(final.Width);
        for (var i = 0; i < Children.Count; i++)
        {
            var row = i / Columns;
            var col = i % Columns;
            Children[i].Arrange(new Rect(col * (w + Spacing), row * (h + Spacing), w, h));
        }
        return final;
    }
}
