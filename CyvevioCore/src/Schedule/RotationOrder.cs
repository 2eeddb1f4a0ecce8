namespace Cyvevio.Core.Schedule;

/// <summary>The order wallpaper rotation moves in.</summary>
public static class RotationOrder
{
    /// <summary>The ids rotation moves through, in the given order; only the starred ones when
    /// <paramref name="favoritesOnly"/>.</summary>
    public static IReadOnlyList<string> Cycle(IReadOnlyList<string> ids, IReadOnlySet<string> starred, bool favoritesOnly) =>
        favoritesOnly ? ids.Where(starred.Contains).ToList() : ids.ToList();

    /// <summary>
    /// The ids to try in turn: from <paramref name="step"/> places after <paramref name="current"/>
    /// (before, for a negative step) round the whole cycle, without <paramref name="current"/>.
    /// With no current id in the cycle, from its start (its end for a negative step).
    /// </summary>
    public static IReadOnlyList<string> Candidates(IReadOnlyList<string> cycle, string? current, int step)
    {
        var n = cycle.Count;
        var direction = step < 0 ? -1 : 1;
        var at = current is null ? -1 : cycle.ToList().IndexOf(current);
        var first = at < 0 ? (direction > 0 ? 0 : n - 1) : at + step;
        var result = new List<string>();
        for (var i = 0; i < n; i++)
        {
            var id = cycle[((first + i * direction) % n + n) % n];
            if (id != current && !result.Contains(id)) result.Add(id);
        }
        return result;
    }
}
