namespace Cyvevio.Core.Schedule;

/// <summary>Which scheduled wallpaper a time of day falls under.</summary>
public static class WallpaperSchedule
{
    /// <summary>Minutes since midnight of a local time.</summary>
    public static int MinutesOfDay(DateTime local) => local.Hour * 60 + local.Minute;

    /// <summary>
    /// The wallpaper of the latest entry at or before <paramref name="minutesOfDay"/>; before the
    /// day's first entry, the day's last one still holds from yesterday. Of entries at the same
    /// time the later in the list wins. Null with no entries.
    /// </summary>
    public static string? ActiveWallpaperId(IReadOnlyList<ScheduleEntry> entries, int minutesOfDay)
    {
        ScheduleEntry? today = null, latest = null;
        foreach (var e in entries)
        {
            if (e.MinutesOfDay <= minutesOfDay && (today is null || e.MinutesOfDay >= today.MinutesOfDay)) today = e;
            if (latest is null || e.MinutesOfDay >= latest.MinutesOfDay) latest = e;
        }
        return (today ?? latest)?.WallpaperId;
    }
}
