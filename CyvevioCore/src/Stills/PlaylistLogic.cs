/*
 * Works out which playlist item a screen shows and when the playlist should move on, as pure
 * functions that take a PlaylistState and return a new one stamped with the given time. When
 * shuffling, state.Order holds a permutation of item indices and Position indexes into it. Item
 * reads Order only when its length matches the item count and otherwise uses Position directly.
 * IsDue and NextChange both measure from ChangedAt, so Advance and Back restart the timer.
 */
namespace Cyvevio.Core.Stills;

public static class PlaylistLogic
{
    public static string? Item(Playlist playlist, PlaylistState state, int screenIndex)
    {
        var count = playlist.Items.Count;
        if (count == 0) return null;
        var offset = playlist.DifferentPerScreen ? screenIndex : 0;
        // Double modulo keeps the index in range even for a negative sum, e.g. sum -1 with 3
        // items: -1 % 3 = -1, plus 3 is 2, and 2 % 3 = 2.
        var index = ((state.Position + offset) % count + count) % count;
        // An Order whose length no longer matches the items is ignored rather than indexed.
        var actual = playlist.Shuffle && state.Order.Count == count ? state.Order[index] : index;
        return playlist.Items[actual];
    }

    public static bool IsDue(Playlist playlist, PlaylistState state, DateTimeOffset now)
    {
        // A non-positive interval or a single item turns timed changes off, matching the null from
        // NextChange.
        if (playlist.Minutes <= 0 || playlist.Items.Count <= 1) return false;
        // With Minutes 5, the playlist is due once 300 seconds have passed since ChangedAt.
        return (now - state.ChangedAt).TotalSeconds >= playlist.Minutes * 60;
    }

    public static DateTimeOffset? NextChange(Playlist playlist, PlaylistState state)
    {
        if (playlist.Minutes <= 0 || playlist.Items.Count <= 1) return null;
        return state.ChangedAt.AddSeconds(playlist.Minutes * 60);
    }

    public static PlaylistState Advance(Playlist playlist, PlaylistState state, DateTimeOffset now, Func<int, int[]>? random = null)
    {
        var count = playlist.Items.Count;
        if (count == 0) return new PlaylistState { Position = 0, ChangedAt = now, Order = [] };
        var next = state.Position + 1;
        var order = state.Order;
        if (playlist.Shuffle)
        {
            // Reshuffle when the order is stale or the pass is finished, e.g. 3 items at Position
            // 2 gives next 3, so a new order starts.
            if (order.Count != count || next >= count)
            {
                // The item index on screen now, so the new order does not open with it.
                var current = state.Order.Count == count ? state.Order[((state.Position % count) + count) % count] : (int?)null;
                var fresh = (random ?? Shuffled)(count);
                // Swapping the first two avoids showing the same item twice across a reshuffle.
                // This needs at least two items.
                if (count > 1 && current is { } c && fresh[0] == c)
                {
                    (fresh[0], fresh[1]) = (fresh[1], fresh[0]);
                }
                order = fresh;
                next = 0;
            }
        }
        else
        {
            // Wraps around, e.g. 3 items at Position 2 gives 3 % 3 = 0.
            next %= count;
            order = [];
        }
        return new PlaylistState { Position = next, ChangedAt = now, Order = order };
    }

    public static PlaylistState Back(Playlist playlist, PlaylistState state, DateTimeOffset now)
    {
        var count = playlist.Items.Count;
        if (count == 0) return new PlaylistState { Position = 0, ChangedAt = now, Order = [] };
        if (playlist.Shuffle && state.Order.Count == count)
        {
            var index = ((state.Position % count) + count) % count;
            // Steps back within the existing order without reshuffling, wrapping from the first
            // entry to the last.
            return new PlaylistState { Position = index == 0 ? count - 1 : index - 1, ChangedAt = now, Order = state.Order };
        }
        // Shuffle is on but the order is stale, so this restarts at 0. Item ignores that order
        // until Advance replaces it.
        if (playlist.Shuffle) return new PlaylistState { Position = 0, ChangedAt = now, Order = state.Order };
        // For example, Position 0 with 4 items gives -1 % 4 = -1, then plus 4 is 3.
        return new PlaylistState { Position = (((state.Position - 1) % count) + count) % count, ChangedAt = now, Order = [] };
    }

    /// <summary>
    /// Default permutation source for Advance unless the caller passes its own.
    /// </summary>
    private static int[] Shuffled(int n)
    {
        var result = Enumerable.Range(0, n).ToArray();
        Random.Shared.Shuffle(result);
        return result;
    }
}
