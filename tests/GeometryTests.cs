/*
 * Tests the rectangle helpers that decide whether windows hide every screen. IsCovered needs one
 * window to cover the screen. IsCoveredByUnion accepts windows that together cover it, within a
 * limit on how many pieces the uncovered area may split into. AllScreensCovered checks each
 * screen; Subtract and Intersect are the Rect operations tested at the end.
 */
using Cyvevio.Core.Power;

namespace Cyvevio.Core.Tests;

/// <summary>Occlusion geometry: when windows hide a screen.</summary>
public class GeometryTests
{
    static readonly Rect Screen = new(0, 0, 1920, 1080);

    [Fact]
    public void TiledWindowsCoverTheScreenAsAUnion()
    {
        // The halves overlap by one pixel at x 960, so together they cover the screen. Neither
        // covers it alone, which is what IsCovered requires.
        Rect[] halves = [new(0, 0, 961, 1080), new(960, 0, 960, 1080)];
        Assert.True(FullscreenCoverage.IsCoveredByUnion(Screen, halves));
        Assert.False(FullscreenCoverage.IsCovered(Screen, halves));

        // A 10-pixel gap from x 950 to 960 stays uncovered.
        Rect[] gap = [new(0, 0, 950, 1080), new(960, 0, 960, 1080)];
        Assert.False(FullscreenCoverage.IsCoveredByUnion(Screen, gap));
        Assert.False(FullscreenCoverage.IsCoveredByUnion(Screen, []));
    }

    [Fact]
    public void EdgesWithinToleranceStillCover()
    {
        // A one-pixel margin on every side is within tolerance, but a three-pixel strip at the
        // left edge is not.
        Rect[] almost = [new(1, 1, 1918, 1078)];
        Assert.True(FullscreenCoverage.IsCovered(Screen, almost));
        Assert.True(FullscreenCoverage.IsCoveredByUnion(Screen, almost));
        Assert.False(FullscreenCoverage.IsCovered(Screen, [new(3, 0, 1917, 1080)]));
    }

    [Fact]
    public void AllScreensNeedCoveringAndNoScreensIsNotCovered()
    {
        var second = new Rect(1920, 0, 1280, 1024);
        Assert.True(FullscreenCoverage.AllScreensCovered([Screen, second], [Screen, second]));
        Assert.False(FullscreenCoverage.AllScreensCovered([Screen, second], [Screen]));
        // With no screens the answer is false, not vacuously true.
        Assert.False(FullscreenCoverage.AllScreensCovered([], [Screen]));
    }

    [Fact]
    public void TooFragmentedCountsAsExposed()
    {
        // Thin vertical strips, each splitting the remainder again.
        var strips = Enumerable.Range(0, 400).Select(i => new Rect(2 + i * 4, 100, 2, 10));
        // The strips, 2 pixels wide and 4 apart in one 10-pixel band, come before the full-screen
        // rectangle. The piece count therefore passes 16 before Screen can clear the remainder,
        // while the default limit lets the same input count as covered.
        Assert.False(FullscreenCoverage.IsCoveredByUnion(Screen, strips.Append(Screen), maxPieces: 16));
        Assert.True(FullscreenCoverage.IsCoveredByUnion(Screen, strips.Append(Screen)));
    }

    [Fact]
    public void SubtractLeavesDisjointPiecesOfTheRightArea()
    {
        var hole = new Rect(100, 200, 300, 400);
        // A hole inside the screen leaves four pieces around it. Their areas add up to 1920 × 1080
        // − 300 × 400 = 1,953,600.
        var pieces = Screen.Subtract(hole).ToList();

        Assert.Equal(4, pieces.Count);
        Assert.Equal(Screen.Width * Screen.Height - hole.Width * hole.Height, pieces.Sum(p => p.Width * p.Height));
        for (var i = 0; i < pieces.Count; i++)
        {
            Assert.Null(pieces[i].Intersect(hole));
            for (var j = i + 1; j < pieces.Count; j++) Assert.Null(pieces[i].Intersect(pieces[j]));
        }
        // A rectangle starting at x 1920 only touches the exclusive right edge, so the screen
        // comes back whole as one piece.
        Assert.Equal([Screen], Screen.Subtract(new Rect(1920, 0, 10, 10)));
    }
}
