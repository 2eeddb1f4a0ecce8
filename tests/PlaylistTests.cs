/*
 * Exercises PlaylistLogic, which steps an immutable Playlist using a PlaylistState that holds the
 * position, the change time and any shuffle order. It returns new states and leaves the old ones
 * unchanged. Shuffle draws come from an injected function, so orders are fixed. Further tests
 * cover JSON persistence of both records, free-mode filtering in RotationRules, and wallpaper
 * cycling in RotationOrder and AutoRotation.
 */
using System.Text.Json;
using Cyvevio.Core.Schedule;
using Cyvevio.Core.Stills;

namespace Cyvevio.Core.Tests;

/// <summary>Playlists of stills and wallpaper rotation: what shows, when it changes, what free mode may play.</summary>
public class PlaylistTests
{
    static readonly DateTimeOffset T0 = DateTimeOffset.Parse("2025-03-01T12:00:00Z");
    /// <summary>
    /// Three items every 15 minutes; by default Album shows a different item per screen, as the
    /// first test's screen sequence shows.
    /// </summary>
    static readonly Playlist Album = new() { Id = "P1", Items = ["a", "b", "c"], Minutes = 15 };

    [Fact]
    public void APlaylistStepsThroughItsItemsOnItsInterval()
    {
        var state = new PlaylistState { ChangedAt = T0 };

        // The screen index offsets the position, so screen 3 wraps back to "a".
        Assert.Equal(["a", "b", "c", "a"], Enumerable.Range(0, 4).Select(screen => PlaylistLogic.Item(Album, state, screen)));
        Assert.Equal("a", PlaylistLogic.Item(Album with { DifferentPerScreen = false }, state, 2));
        // Due exactly when 15 minutes have passed since ChangedAt, and not a second before.
        Assert.False(PlaylistLogic.IsDue(Album, state, T0.AddMinutes(15).AddSeconds(-1)));
        Assert.True(PlaylistLogic.IsDue(Album, state, T0.AddMinutes(15)));
        Assert.Equal(T0.AddMinutes(15), PlaylistLogic.NextChange(Album, state));

        var later = T0.AddMinutes(20);
        // Advance stamps ChangedAt with the time passed in, here 20 minutes after T0 rather than
        // the 15-minute due time.
        var next = PlaylistLogic.Advance(Album, state, later);
        Assert.Equal(("b", later), (PlaylistLogic.Item(Album, next, 0), next.ChangedAt));
        var wrapped = PlaylistLogic.Advance(Album, PlaylistLogic.Advance(Album, next, later), later);
        Assert.Equal("a", PlaylistLogic.Item(Album, wrapped, 0));
        // Back from position 0 wraps to the last item.
        Assert.Equal("c", PlaylistLogic.Item(Album, PlaylistLogic.Back(Album, state, later), 0));
    }

    [Fact]
    public void ManualOrSingleItemPlaylistsNeverComeDue()
    {
        var state = new PlaylistState { ChangedAt = T0 };
        // Minutes of 0 means no timed change, and a single item has nothing to change to.
        foreach (var p in new[] { Album with { Minutes = 0 }, Album with { Items = ["a"] } })
        {
            Assert.False(PlaylistLogic.IsDue(p, state, T0.AddDays(9)));
            Assert.Null(PlaylistLogic.NextChange(p, state));
        }
        Assert.Null(PlaylistLogic.Item(Album with { Items = [] }, state, 0));
    }

    [Fact]
    public void ShuffleKeepsItsOrderAndNeverOpensANewOneWithTheShownItem()
    {
        var shuffled = Album with { Shuffle = true };
        // Draw hands out permutations of item indices and fails the test if asked for any count
        // but 3.
        var draws = new Queue<int[]>([[2, 0, 1], [1, 2, 0]]);
        int[] Draw(int n) { Assert.Equal(3, n); return draws.Dequeue(); }

        // No order yet: one is drawn and rotation starts at its first slot.
        var s = PlaylistLogic.Advance(shuffled, new PlaylistState { ChangedAt = T0 }, T0, Draw);
        Assert.Equal(["c", "a", "b"], [.. Enumerable.Range(0, 3).Select(i => PlaylistLogic.Item(shuffled with { DifferentPerScreen = true }, s, i))]);
        // Two steps move from position 0 to 2, where the order [2,0,1] holds index 1, "b".
        s = PlaylistLogic.Advance(shuffled, s, T0, Draw);
        s = PlaylistLogic.Advance(shuffled, s, T0, Draw);
        Assert.Equal("b", PlaylistLogic.Item(shuffled, s, 0));

        // The order is used up: the next draw opens with "b" (1), the shown item, so its first two swap.
        s = PlaylistLogic.Advance(shuffled, s, T0, Draw);
        // The draw [1,2,0] became [2,1,0], and the position restarts at 0, showing "c".
        Assert.Equal([2, 1, 0], s.Order);
        Assert.Equal(0, s.Position);
        // Back from the new order's position 0 wraps to its slot 2, which holds index 0, "a".
        Assert.Equal("a", PlaylistLogic.Item(shuffled, PlaylistLogic.Back(shuffled, s, T0), 0));

        // An order left from another item count is ignored.
        Assert.Equal("b", PlaylistLogic.Item(shuffled with { Items = ["a", "b"] }, s with { Position = 1 }, 0));
    }

    [Fact]
    public void PlaylistsAndTheirStatePersistAsTheSettingsFileHoldsThem()
    {
        // The extra 5 ticks are 500 nanoseconds, below the five decimal places the changedAt check
        // compares.
        var state = new PlaylistState { Position = 2, ChangedAt = T0.AddTicks(5), Order = [2, 0, 1] };
        var json = JsonSerializer.Serialize(state);

        // Seconds since 2001-01-01 UTC, as the Mac build writes them.
        Assert.Equal((T0 - SwiftDateConverter.ReferenceDate).TotalSeconds, JsonDocument.Parse(json).RootElement.GetProperty("changedAt").GetDouble(), 5);
        Assert.Equal(state, JsonSerializer.Deserialize<PlaylistState>(json));
        var album = Album with { Shuffle = true, Crossfade = false };
        Assert.Equal(album, JsonSerializer.Deserialize<Playlist>(JsonSerializer.Serialize(album)));
    }

    /// <summary>
    /// Unknown ids return null, as for "gone".
    /// </summary>
    static RotationCandidate? Lookup(string id) => id switch
    {
        "still" => new RotationCandidate(id, true, false),
        "paid-still" => new RotationCandidate(id, true, true),
        "video" => new RotationCandidate(id, false, false),
        _ => null,
    };

    [Fact]
    public void FreeModePlaysOnlyInstalledFreeStills()
    {
        var mixed = Album with { Items = ["still", "video", "gone", "paid-still"] };

        // Free mode keeps only "still". Premium keeps every id the lookup knows, in order, and
        // drops "gone".
        Assert.Equal(["still"], RotationRules.Playable(mixed, Lookup, premium: false).Items);
        Assert.Equal(["still", "video", "paid-still"], RotationRules.Playable(mixed, Lookup, premium: true).Items);
        // The video makes the first list need premium, and the second list, which has no video,
        // does not.
        Assert.True(RotationRules.NeedsPremium(mixed.Items, Lookup));
        Assert.False(RotationRules.NeedsPremium(["still", "gone", "paid-still"], Lookup));

        var other = new Playlist { Id = "P2" };
        // "playlist.P2" selects P2, but "playlist.p1" does not select P1, so ids match
        // case-sensitively.
        Assert.Equal([other], RotationRules.InUse([Album, other], ["x", "playlist.P2", "playlist.p1"]));
    }

    [Fact]
    public void RotationMovesThroughTheCycleFromTheShownWallpaper()
    {
        var all = new List<string> { "a", "b", "c", "d" };
        var pool = AutoRotation.Pool(all, id => id is "b" or "d", favoritesOnly: true);

        Assert.Equal(["b", "d"], pool);
        Assert.Equal(["a", "b", "c", "d"], AutoRotation.Pool(all, _ => false, favoritesOnly: false));
        // Candidates start after the current id in the given direction, wrap around, and leave the
        // current id out. An unknown id yields the whole list, and null with -1 yields it
        // reversed.
        Assert.Equal(["c", "d", "a"], RotationOrder.Candidates(all, "b", 1));
        Assert.Equal(["a", "d", "c"], RotationOrder.Candidates(all, "b", -1));
        Assert.Equal(["a", "b", "c", "d"], RotationOrder.Candidates(all, "z", 1));
        Assert.Equal(["d", "c", "b", "a"], RotationOrder.Candidates(all, null, -1));

        // From "b" in the pool [b,d] only "d" remains. A playlist id, or a one-item pool with
        // nothing shown, gives no candidates.
        Assert.Equal(["d"], AutoRotation.NextCandidates(pool, "b"));
        Assert.Empty(AutoRotation.NextCandidates(pool, "playlist.P1"));
        Assert.Empty(AutoRotation.NextCandidates(["b"], null));
    }
}
