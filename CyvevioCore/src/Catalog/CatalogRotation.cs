using System.Globalization;
using System.Text.Json;

namespace Cyvevio.Core.Catalog;

/// <summary>A rotation: which wallpaper records may be fetched while its window is
/// open. With no ids, or outside the window, it is not active.</summary>
public sealed record CatalogRotation(IReadOnlySet<string> RecordIds, DateTimeOffset StartsAt,
    DateTimeOffset EndsAt, string Headline)
{
    /// <summary>Active at <paramref name="now"/>: it has ids and <paramref name="now"/>
    /// lies from the start up to, but not including, the end.</summary>
    public bool IsActive(DateTimeOffset now) => RecordIds.Count > 0 && now >= StartsAt && now < EndsAt;

    /// <summary>Whether this record is in the active rotation right now.</summary>
    public bool Contains(string recordId, DateTimeOffset now) =>
        IsActive(now) && RecordIds.Contains(recordId);

    /// <summary>Parse the rotation document. Ids are case-sensitive, empty ones drop and
    /// duplicates collapse; extra fields are ignored.</summary>
    public static CatalogRotation Parse(ReadOnlySpan<byte> json)
    {
        using var doc = JsonDocument.Parse(json.ToArray());
        var r = doc.RootElement;
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Ordinal comparison keeps "Abc" and "abc" apart; a missing or non-array list gives an
        // empty set, and the rotation is then never active.
        if (r.TryGetProperty("wallpaper_ids", out var a) && a.ValueKind == JsonValueKind.Array)
            foreach (var id in a.EnumerateArray())
                if (id.ValueKind == JsonValueKind.String && id.GetString() is { Length: > 0 } s)
                    ids.Add(s);
        // An absent headline, or one that is not a string, becomes "" rather than null.
        return new CatalogRotation(ids,
            Date(r, "starts_at"), Date(r, "ends_at"),
            r.TryGetProperty("headline", out var h) && h.ValueKind == JsonValueKind.String
                ? h.GetString() ?? "" : "");
    }

    /// <summary>
    /// A missing date throws KeyNotFoundException, and a non-string one throws
    /// InvalidOperationException from GetString, so the whole rotation fails to parse.
    /// AdjustToUniversal stores both bounds at zero offset, so an input like 10:00+02:00 becomes
    /// 08:00+00:00.
    /// </summary>
    static DateTimeOffset Date(JsonElement r, string name) =>
        DateTimeOffset.Parse(r.GetProperty(name).GetString() ?? throw new FormatException(name),
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
}
