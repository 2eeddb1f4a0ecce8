namespace Cyvevio.Core.Power;

/// <summary>
/// Axis-aligned rectangle in a shared top-left/Y-down space (CG coordinates on
/// macOS, virtual-desktop coordinates on Windows — declared by whoever builds
/// the inputs, never mixed).
/// </summary>
public readonly record struct Rect(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public bool IsEmpty => Width <= 0 || Height <= 0;

    public override string ToString() => $"({X},{Y} {Width}x{Height})";

    /// <summary>
    /// Edges may touch: a rect equal to this one is contained.
    /// </summary>
    public bool Contains(Rect r) => r.X >= X && r.Y >= Y && r.Right <= Right && r.Bottom <= Bottom;

    /// <summary>Shrinks the rect by `d` on every side (clamped at zero size).</summary>
    public Rect Inset(double d) => new(X + d, Y + d, Math.Max(0, Width - 2 * d), Math.Max(0, Height - 2 * d));

    /// <summary>Overlap of two rects, null when they don't overlap.</summary>
    public Rect? Intersect(Rect o)
    {
        var x = Math.Max(X, o.X);
        var y = Math.Max(Y, o.Y);
        var r = Math.Min(Right, o.Right);
        var b = Math.Min(Bottom, o.Bottom);
        // Strict comparisons mean rects that only share an edge or corner count as not
        // overlapping.
        return r > x && b > y ? new Rect(x, y, r - x, b - y) : null;
    }

    /// <summary>This rect minus `o`, as up to four non-overlapping rects.</summary>
    public IEnumerable<Rect> Subtract(Rect o)
    {
        var i = Intersect(o);
        if (i is null) { yield return this; yield break; }
        var c = i.Value;
        // Above and below take the full width; left and right span only the overlap's height, so
        // the pieces never overlap each other.
        if (c.Y > Y) yield return new Rect(X, Y, Width, c.Y - Y);                 // above
        if (c.Bottom < Bottom) yield return new Rect(X, c.Bottom, Width, Bottom - c.Bottom); // below
        if (c.X > X) yield return new Rect(X, c.Y, c.X - X, c.Height);            // left
        if (c.Right < Right) yield return new Rect(c.Right, c.Y, Right - c.Right, c.Height); // right
    }
}

public static class FullscreenCoverage
{
    /// <summary>True when every screen is covered by at least one window — the
    /// "a fullscreen app is in the way" signal.</summary>
    public static bool AllScreensCovered(IReadOnlyList<Rect> screens, IReadOnlyList<Rect> windows,
                                         double tolerance = 2.0) =>
        screens.Count > 0 && screens.All(screen => IsCovered(screen, windows, tolerance));

    /// <summary>
    /// True when a single window covers the whole screen, `tolerance` pixels per
    /// edge: the deliberate "covered" notion for the re-apply fast path and the
    /// hide-behind-a-fullscreen rule (a maximized window does NOT count — reveal
    /// there is intentionally eager).
    /// </summary>
    public static bool IsCovered(Rect screen, IReadOnlyList<Rect> windows, double tolerance = 2.0)
    {
        // Insetting by 2 turns a 1920x1080 screen at 0,0 into 2,2 1916x1076, so a window 1 pixel
        // short on any edge still counts.
        var target = screen.Inset(tolerance);
        return windows.Any(w => w.Contains(target));
    }

    /// <summary>
    /// True when `screen` is covered by the UNION of `windows`, edge tolerance
    /// applied: subtract every window from the (inset) screen, and whatever's
    /// left over is real exposed area. This is the correct reveal gate —
    /// `IsCovered`'s single-rect rule is the wrong reuse: a desktop tiled by
    /// several windows, or one window with transparent padding, covers the
    /// screen as far as the eye can tell while no single member contains
    /// `screen.Inset(tolerance)`. Bounded: stops (→ false, i.e. assume
    /// exposed) once the remainder fans out past `maxPieces` to keep worst
    /// case cheap; also false when `windows` never fully covers the screen.
    /// </summary>
    public static bool IsCoveredByUnion(Rect screen, IEnumerable<Rect> windows,
                                        double tolerance = 2.0, int maxPieces = 512)
    {
        // Start from the inset screen and cut each window out of what is left; any survivor is
        // exposed area.
        var remaining = new List<Rect> { screen.Inset(tolerance) };
        foreach (var w in windows)
        {
            // Zero-size slivers from exact edge contact are dropped so they never keep the screen
            // counted as exposed.
            remaining = remaining.SelectMany(r => r.Subtract(w)).Where(r => !r.IsEmpty).ToList();
            if (remaining.Count == 0) return true;
            if (remaining.Count > maxPieces) return false; // pathologically fragmented; assume exposed
        }
        // Windows exhausted with area left over, including when no windows were given.
        return false;
    }
}
