// STAND-IN, not the maker's catalog: a small PocketBase-style catalog over a data folder
// (records.json, rotation.json and the files they name) that answers the requests CatalogClient
// (CyvevioCore/src/Catalog/Client.cs) sends. Every answer is computed from the folder, the
// request and the downloads counted since start.
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.StaticFiles;

namespace CyvevioServers;

/// <summary>
/// The wallpaper list, the active free-pick rotation, the files a record names and the download
/// counter. <paramref name="httpsBase"/> gives the https address the files are served from.
/// </summary>
public sealed partial class Catalog(string folder, Func<string?> httpsBase)
{
    /// <summary>The record fields that name a file in the folder; they are published as addresses.</summary>
    private static readonly string[] FileFields = ["bundle", "win_bundle", "thumb", "preview"];

    private static readonly FileExtensionContentTypeProvider Types = new();

    /// <summary>Downloads counted since start, added to each record's stored download_count.</summary>
    private readonly ConcurrentDictionary<string, int> _counted = new(StringComparer.Ordinal);

    public void Map(WebApplication app)
    {
        app.MapGet("/api/collections/wallpapers/records", List);
        app.MapGet("/api/collections/rotation/records/active", ActiveRotation);
        app.MapGet("/api/files/wallpapers/{id}/{name}", Serve);
        app.MapPost("/api/lw/increment/{id}", Increment);
    }

    /// <summary>
    /// The list as PocketBase gives it: the filter's clauses (<c>field='v'</c> equal,
    /// <c>field~'v'</c> contains, case-insensitive, joined by <c>&amp;&amp;</c>), then the sort's
    /// fields (<c>-</c> descending), then one page. The client's caps and platform are not used:
    /// the records declare nothing they could exclude.
    /// </summary>
    private IResult List(string? filter, string? sort, int? page, int? perPage)
    {
        IEnumerable<JsonObject> rows = Records().Select(Row);
        foreach (var clause in Split(filter, "&&"))
        {
            if (Clause().Match(clause) is not { Success: true } m) return Error(400, "Invalid filter: " + clause);
            var (field, equal, value) = (m.Groups[1].Value, m.Groups[2].Value == "=", m.Groups[3].Value);
            rows = rows.Where(r => Text(r[field]) is { } s &&
                                   (equal ? s == value : s.Contains(value, StringComparison.OrdinalIgnoreCase)));
        }

        var keys = Split(sort, ",");
        var sorted = rows.Order(Comparer<JsonObject>.Create((a, b) =>
        {
            foreach (var key in keys)
            {
                var field = key.TrimStart('-', '+');
                var c = Compare(a[field], b[field]);
                if (c != 0) return key[0] == '-' ? -c : c;
            }
            return 0;
        })).ToList();

        int size = Math.Clamp(perPage ?? 30, 1, 500), at = Math.Max(page ?? 1, 1);
        return Results.Json(new JsonObject
        {
            ["page"] = at,
            ["perPage"] = size,
            ["totalItems"] = sorted.Count,
            ["totalPages"] = (sorted.Count + size - 1) / size,
            ["items"] = new JsonArray(sorted.Skip((at - 1) * size).Take(size).ToArray<JsonNode?>()),
        });
    }

    /// <summary>The rotation open now (starts_at ≤ now &lt; ends_at), the latest-starting if several; 404 when none is.</summary>
    private IResult ActiveRotation()
    {
        var now = DateTimeOffset.UtcNow;
        var open = Load("rotation.json", "rotations")
            .Where(r => Date(r["starts_at"]) <= now && now < Date(r["ends_at"]))
            .MaxBy(r => Date(r["starts_at"]));
        return open is null ? Error(404, "No rotation is active now.") : Results.Json(open);
    }

    /// <summary>
    /// A file a published record names, by its file name. A premium record's bundles are not
    /// served here: they go through the licence backend.
    /// </summary>
    private IResult Serve(string id, string name)
    {
        var record = Records().FirstOrDefault(r => Text(r["id"]) == id && Published(r));
        var path = record is null ? null : FileFields
            .Where(f => !Premium(record) || !f.EndsWith("bundle", StringComparison.Ordinal))
            .Select(f => Text(record[f]))
            .FirstOrDefault(p => p is not null && Path.GetFileName(p) == name);
        if (path is null) return Error(404, "The requested resource wasn't found.");
        return Results.File(Full(path), Types.TryGetContentType(name, out var type) ? type : "application/octet-stream");
    }

    /// <summary>Counts one download of a published record and answers its new count.</summary>
    private IResult Increment(string id)
    {
        if (Records().FirstOrDefault(r => Text(r["id"]) == id && Published(r)) is not { } record)
            return Error(404, "The requested resource wasn't found.");
        var count = Stored(record) + _counted.AddOrUpdate(id, 1, (_, n) => n + 1);
        return Results.Json(new JsonObject { ["id"] = id, ["download_count"] = count });
    }

    /// <summary>
    /// A record as the client reads it: its own fields, the counted downloads, and for each file
    /// field its address; a bundle also gets its key (its path here), its size and the checksum
    /// its manifest declares. A premium bundle gets no address.
    /// </summary>
    private JsonObject Row(JsonObject record)
    {
        var id = Text(record["id"]) ?? "";
        var row = new JsonObject { ["collectionName"] = "wallpapers" };
        foreach (var (key, value) in record)
            if (!FileFields.Contains(key)) row[key] = value?.DeepClone();
        row["download_count"] = Stored(record) + _counted.GetValueOrDefault(id);
        foreach (var (field, prefix) in new[] { ("bundle", ""), ("win_bundle", "win_") })
        {
            if (Text(record[field]) is not { } path) continue;
            if (!Premium(record)) row[prefix + "bundle_url"] = Url(id, path);
            row[prefix + "bundle_key"] = path;
            row[prefix + "checksum"] = ManifestChecksum(path);
            row[prefix + "size_bytes"] = new FileInfo(Full(path)).Length;
        }
        if (Text(record["thumb"]) is { } thumb) row["thumb_url"] = Url(id, thumb);
        if (Text(record["preview"]) is { } preview) row["preview_url"] = Url(id, preview);
        return row;
    }

    private string Url(string id, string path) =>
        $"{httpsBase()}/api/files/wallpapers/{Uri.EscapeDataString(id)}/{Uri.EscapeDataString(Path.GetFileName(path))}";

    /// <summary>The checksum in the bundle's manifest.json (at the root or under its one top folder).</summary>
    private string ManifestChecksum(string path)
    {
        using var zip = ZipFile.OpenRead(Full(path));
        var entry = zip.Entries.Where(e => e.Name == "manifest.json").MinBy(e => e.FullName.Length);
        if (entry is null) return "";
        using var stream = entry.Open();
        return Text(JsonNode.Parse(stream)?["checksum"]) ?? "";
    }

    private List<JsonObject> Records() => Load("records.json", "records");

    private List<JsonObject> Load(string file, string key) =>
        JsonNode.Parse(File.ReadAllText(Full(file)))?[key]?.AsArray().OfType<JsonObject>().ToList() ?? [];

    private string Full(string path) => Path.Combine(folder, path);

    private static int Stored(JsonObject record) =>
        record["download_count"] is JsonValue v && v.TryGetValue(out int n) ? n : 0;

    private static bool Published(JsonObject record) => Text(record["status"]) == "published";

    private static bool Premium(JsonObject record) => Text(record["tier"]) == "premium";

    private static string? Text(JsonNode? node) =>
        node is JsonValue v ? v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString() : null;

    /// <summary>Numbers compare as numbers, anything else by its text; a missing field sorts first.</summary>
    private static int Compare(JsonNode? a, JsonNode? b) =>
        a?.GetValueKind() == JsonValueKind.Number && b?.GetValueKind() == JsonValueKind.Number
            ? double.Parse(a.ToJsonString(), CultureInfo.InvariantCulture)
                .CompareTo(double.Parse(b.ToJsonString(), CultureInfo.InvariantCulture))
            : string.CompareOrdinal(Text(a), Text(b));

    /// <summary>PocketBase's date form ("2025-01-02 03:04:05.678Z"); no zone is UTC.</summary>
    private static DateTimeOffset Date(JsonNode? node) =>
        DateTimeOffset.Parse((Text(node) ?? "").Replace(' ', 'T'), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal);

    private static string[] Split(string? s, string separator) =>
        (s ?? "").Split(separator, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    /// <summary>PocketBase's error body.</summary>
    private static IResult Error(int status, string message) =>
        Results.Json(new JsonObject { ["code"] = status, ["message"] = message, ["data"] = new JsonObject() },
            statusCode: status);

    [GeneratedRegex(@"^(\w+)\s*(=|~)\s*'([^']*)'$")]
    private static partial Regex Clause();
}
