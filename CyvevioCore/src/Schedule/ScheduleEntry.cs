using System.Text.Json.Serialization;

namespace Cyvevio.Core.Schedule;

/// <summary>
/// "From <see cref="Hour"/>:<see cref="Minute"/> on, show <see cref="WallpaperId"/>", local
/// wall-clock time. Stored in the settings file.
/// </summary>
public sealed record ScheduleEntry(int Hour, int Minute, string WallpaperId)
{
    /// <summary>
    /// A new entry gets an upper-case GUID, like a playlist; deserialization overwrites it with
    /// the stored id, and <c>with</c> keeps it.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString().ToUpperInvariant();

    /// <summary>Minutes since midnight.</summary>
    [JsonIgnore] public int MinutesOfDay => Hour * 60 + Minute;
}
