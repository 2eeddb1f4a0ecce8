/*
 * Tests WallpaperSchedule.ActiveWallpaperId, which maps a minute of the day to the latest entry at
 * or before it. It also tests ScheduleSlots.AddEntry, which places a new entry in the widest free
 * gap, and the ScheduleTime parser and stepper. Times of day are passed as minutes since midnight.
 */
using System.Text.Json;
using Cyvevio.Core.Schedule;

namespace Cyvevio.Core.Tests;

/// <summary>The schedule: which wallpaper a time of day shows, adding entries, and typed times.</summary>
public class ScheduleTests
{
    /// <summary>
    /// Entries are listed out of time order, so lookups must not depend on list order.
    /// </summary>
    static readonly ScheduleEntry[] Day = [new(7, 30, "morning"), new(18, 0, "evening"), new(12, 0, "noon")];

    [Fact]
    public void TheLatestEntryAtOrBeforeNowHoldsAndTheLastWrapsPastMidnight()
    {
        Assert.Equal("morning", WallpaperSchedule.ActiveWallpaperId(Day, 7 * 60 + 30));
        // 17:59 is still before 18:00, so noon holds.
        Assert.Equal("noon", WallpaperSchedule.ActiveWallpaperId(Day, 17 * 60 + 59));
        Assert.Equal("evening", WallpaperSchedule.ActiveWallpaperId(Day, 23 * 60));
        // 03:00 comes before 07:30, so the previous day's last entry, evening, still holds.
        Assert.Equal("evening", WallpaperSchedule.ActiveWallpaperId(Day, 3 * 60));
        // With two entries at 12:00, the one listed later wins.
        Assert.Equal("later", WallpaperSchedule.ActiveWallpaperId([.. Day, new(12, 0, "later")], 12 * 60));
        Assert.Null(WallpaperSchedule.ActiveWallpaperId([], 600));
    }

    [Fact]
    public void EntriesPersistWithTheirIds()
    {
        var entry = new ScheduleEntry(9, 15, "rain");
        var moved = entry with { Hour = 10 };
        // with keeps the Id, while constructing a new entry gets a new one.
        Assert.Equal(entry.Id, moved.Id);
        Assert.NotEqual(entry.Id, new ScheduleEntry(9, 15, "rain").Id);

        var json = JsonSerializer.Serialize(new List<ScheduleEntry> { moved });
        // The MinutesOfDay member is not written to JSON.
        Assert.DoesNotContain("MinutesOfDay", json);
        Assert.Equal(moved, Assert.Single(JsonSerializer.Deserialize<List<ScheduleEntry>>(json)!));
    }

    [Fact]
    public void ANewEntryTakesAnUnscheduledWallpaperInTheLongestGap()
    {
        // An empty schedule gets the shown wallpaper at 08:00.
        var first = ScheduleSlots.AddEntry([], ["a", "b", "c"], "b")!;
        Assert.Equal(("b", 8, 0), (first[0].WallpaperId, first[0].Hour, first[0].Minute));

        // From 08:00 round to 08:00 the gap is the whole day: its middle is 20:00.
        var second = ScheduleSlots.AddEntry(first, ["a", "b", "c"], "b")!;
        // Of the unscheduled "a" and "c", the first in list order is taken.
        Assert.Equal(("a", 20, 0), (second[1].WallpaperId, second[1].Hour, second[1].Minute));
        Assert.Equal(first[0], second[0]);

        // 18:00 → 07:30 overnight is the longest stretch; its middle, 00:45, rounds down to the hour.
        // Every wallpaper is scheduled already, so the shown one is taken again.
        var third = ScheduleSlots.AddEntry([new(7, 30, "a"), new(18, 0, "b")], ["a", "b"], "b")!;
        // The 810-minute overnight gap beats the 630-minute daytime gap. Half of 810 is 405
        // minutes after 18:00, which is 00:45.
        Assert.Equal(("b", 0, 0), (third[2].WallpaperId, third[2].Hour, third[2].Minute));

        // An id not in the list falls back to the list's first wallpaper, and an empty list gives
        // null.
        Assert.Equal("a", ScheduleSlots.AddEntry([], ["a"], "gone")![0].WallpaperId);
        Assert.Null(ScheduleSlots.AddEntry(first, [], "b"));
    }

    /// <summary>
    /// One digit reads as an hour, and three or four digits as the hour followed by two minute
    /// digits. Out-of-range, non-numeric, empty and null text give null.
    /// </summary>
    [Theory]
    [InlineData("3", 3, 0)]
    [InlineData(" 03:05 ", 3, 5)]
    [InlineData("3:5", 3, 5)]
    [InlineData("930", 9, 30)]
    [InlineData("1545", 15, 45)]
    [InlineData("24", null, null)]
    [InlineData("12:60", null, null)]
    [InlineData("ab", null, null)]
    [InlineData("", null, null)]
    [InlineData(null, null, null)]
    public void TypedTimesParse(string? text, int? hour, int? minute) =>
        Assert.Equal(hour is null ? null : (hour.Value, minute!.Value), ScheduleTime.Parse(text));

    [Fact]
    public void StepsWrapRoundMidnight()
    {
        // 23:55 plus 15 minutes gives 00:10, and 00:05 minus 15 gives 23:50.
        Assert.Equal((0, 10), ScheduleTime.Step(23, 55, 15));
        Assert.Equal((23, 50), ScheduleTime.Step(0, 5, -15));
    }
}
