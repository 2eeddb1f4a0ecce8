using System.Globalization;

namespace Cyvevio.Core.Schedule;

/// <summary>The schedule's hour:minute text.</summary>
public static class ScheduleTime
{
    /// <summary>"HH:mm", e.g. 3, 0 → "03:00".</summary>
    public static string Format(int hour, int minute) =>
        hour.ToString("00", CultureInfo.InvariantCulture) + ":" + minute.ToString("00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Typed text to a time: "3" or "03" is 03:00, "3:5" 03:05, "930" 09:30, "1545" 15:45.
    /// Null when it isn't a time of day.
    /// </summary>
    public static (int Hour, int Minute)? Parse(string? text)
    {
        var s = text?.Trim() ?? "";
        string h, m;
        if (s.IndexOf(':') is var colon and >= 0) (h, m) = (s[..colon], s[(colon + 1)..]);
        else if (s.Length <= 2) (h, m) = (s, "");
        else (h, m) = (s[..^2], s[^2..]);
        if (h.Length is 0 or > 2 || m.Length > 2 || !(h + m).All(char.IsAsciiDigit)) return null;
        var hour = int.Parse(h, CultureInfo.InvariantCulture);
        var minute = m.Length == 0 ? 0 : int.Parse(m, CultureInfo.InvariantCulture);
        return hour < 24 && minute < 60 ? (hour, minute) : null;
    }

    /// <summary>The time moved by <paramref name="deltaMinutes"/>, wrapping round midnight.</summary>
    public static (int Hour, int Minute) Step(int hour, int minute, int deltaMinutes)
    {
        var t = ((hour * 60 + minute + deltaMinutes) % 1440 + 1440) % 1440;
        return (t / 60, t % 60);
    }
}
