using Cyvevio.Core.Schedule;

namespace Cyvevio.Core.Stills;

public static class AutoRotation
{
    /// Everything available in rotation order, favorites taken from isStarred.
    public static IReadOnlyList<string> Pool(IReadOnlyList<string> all, Func<string, bool> isStarred, bool favoritesOnly) =>
        RotationOrder.Cycle(all, all.Where(isStarred).ToHashSet(), favoritesOnly);

    /// <summary>
    /// Rotating among favorites needs at least two, otherwise nothing would change.
    /// </summary>
    public static bool TooFewFavorites(int starred) => starred < 2;

    /// The next candidates to render, in order. Empty when the pool is too
    /// small or a playlist is showing.
    public static IReadOnlyList<string> NextCandidates(IReadOnlyList<string> pool, string? current) =>
        pool.Count >= 2 && (current is null || !Playlist.IsPlaylist(current))
            ? RotationOrder.Candidates(pool, current, 1)
            : [];
}
