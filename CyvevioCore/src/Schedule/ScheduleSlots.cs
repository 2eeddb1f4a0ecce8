namespace Cyvevio.Core.Schedule;

/// <summary>Where and with what a new schedule entry starts.</summary>
public static class ScheduleSlots
{
    /// <summary>
    /// The schedule with one more entry, or null when there is no wallpaper to give it. The first
    /// entry takes <paramref name="shownId"/> when it is available, else the first available;
    /// later ones take the first available wallpaper not yet scheduled, falling back to the shown
    /// one, then the first. The time is the middle of the day's longest free stretch, rounded
    /// down to the hour; 08:00 on an empty day.
    /// </summary>
    public static List<ScheduleEntry>? AddEntry(IReadOnlyList<ScheduleEntry> entries, IReadOnlyList<string> available, string? shownId)
    {
        var shown = shownId is not null && available.Contains(shownId) ? shownId : null;
        var taken = entries.Select(e => e.WallpaperId).ToHashSet();
        var id = entries.Count == 0
            ? shown ?? available.FirstOrDefault()
            : available.FirstOrDefault(a => !taken.Contains(a)) ?? shown ?? available.FirstOrDefault();
        if (id is null) return null;
        var time = NextFree(entries.Select(e => e.MinutesOfDay));
        return [.. entries, new ScheduleEntry(time / 60, time % 60, id)];
    }

    private static int NextFree(IEnumerable<int> times)
    {
        var used = times.Select(t => (t % 1440 + 1440) % 1440).Distinct().Order().ToList();
        if (used.Count == 0) return 8 * 60;
        int start = used[0], gap = -1;
        for (var i = 0; i < used.Count; i++)
        {
            // The last entry's stretch runs round midnight to the first one.
            var next = i + 1 < used.Count ? used[i + 1] : used[0] + 1440;
            if (next - used[i] > gap) (start, gap) = (used[i], next - used[i]);
        }
        return (start + gap / 2) / 60 * 60 % 1440;
    }
}
