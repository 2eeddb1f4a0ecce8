namespace Cyvevio.Core.Stills;

using System.Text.Json.Serialization;

/// <summary>
/// A rotating still-image wallpaper: an ordered album of images the desktop
/// cycles through on an interval.
///
/// Assigning one as a screen's wallpaper stores the id <c>playlist.{Id}</c> in the
/// wallpaper field.
/// </summary>
public sealed record Playlist
{
    /// <summary>
    /// A new playlist gets an upper-case GUID, so ids are unique without coordination;
    /// deserialization overwrites it with the stored id.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; init; } = Guid.NewGuid().ToString().ToUpperInvariant();
    [JsonPropertyName("items")] public IReadOnlyList<string> Items { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Expected to be one of IntervalChoices, where 0 means manual rotation only; the record itself
    /// does not enforce that.
    /// </summary>
    [JsonPropertyName("minutes")] public int Minutes { get; init; } = 30;
    [JsonPropertyName("shuffle")] public bool Shuffle { get; init; }
    [JsonPropertyName("differentPerScreen")] public bool DifferentPerScreen { get; init; } = true;
    [JsonPropertyName("crossfade")] public bool Crossfade { get; init; } = true;

    /// <summary>The key prefix that marks a value as a playlist id.</summary>
    public const string IdPrefix = "playlist.";

    /// <summary>The rotation-interval choices the editor offers (0 = manual only).</summary>
    public static readonly IReadOnlyList<int> IntervalChoices = [5, 15, 30, 60, 1440, 0];

    // The default record equality compares the list by reference — compare it as a sequence.
    public bool Equals(Playlist other) => other is not null &&
        Id == other.Id && Items.SequenceEqual(other.Items) && Minutes == other.Minutes &&
        Shuffle == other.Shuffle && DifferentPerScreen == other.DifferentPerScreen &&
        Crossfade == other.Crossfade;

    /// <summary>
    /// Items is hashed only by its count. That stays consistent with the sequence Equals, because
    /// equal playlists always have equal counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(
        Id, Items.Count, Minutes, Shuffle, DifferentPerScreen, Crossfade);

    /// <summary>The playlist id inside a wallpaper field value, or null.</summary>
    public static string PlaylistId(string wallpaperId) =>
        wallpaperId.StartsWith(IdPrefix, StringComparison.Ordinal)
            ? wallpaperId[IdPrefix.Length..] : null;

    /// <summary>Whether a wallpaper field value names a playlist.</summary>
    public static bool IsPlaylist(string wallpaperId) => PlaylistId(wallpaperId) is not null;

    /// <summary>The id to store in a screen's wallpaper field.</summary>
    [JsonIgnore] public string WallpaperId => IdPrefix + Id;
}

/// <summary>
/// Rotation state — kept SEPARATE from the playlist: it says where the album is.
///
/// <c>Order</c> is the shuffle permutation, kept so resume replays the same album
/// order. Empty when there is no permutation.
/// </summary>
public sealed record PlaylistState
{
    /// <summary>
    /// When Order is non-empty, this is presumably an index into it; nothing in this record checks
    /// it against the length of Items or Order.
    /// </summary>
    [JsonPropertyName("position")] public int Position { get; init; }
    /// <summary>
    /// Positive x lengths: none.
    /// </summary>
    [JsonPropertyName("changedAt"), JsonConverter(typeof(SwiftDateConverter))] public DateTimeOffset ChangedAt { get; init; } = DateTimeOffset.UtcNow;
    [JsonPropertyName("order")] public IReadOnlyList<int> Order { get; init; } = Array.Empty<int>();

    // Element-wise: the default record equality compares the list by reference.
    public bool Equals(PlaylistState other) => other is not null &&
        Position == other.Position && ChangedAt == other.ChangedAt && Order.SequenceEqual(other.Order);

    /// <summary>
    /// Only Order's count enters the hash, which matches the element-wise Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Position, ChangedAt, Order.Count);
}
