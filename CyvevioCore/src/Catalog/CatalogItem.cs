using System.Globalization;
using System.Text.Json;
using Cyvevio.Core.Package;

namespace Cyvevio.Core.Catalog;

/// <summary>One wallpaper as the index publishes it.</summary>
public sealed partial record CatalogItem
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public string? AuthorHandle { get; init; }

    /// <summary>video | web | image | metal.</summary>
    public required string RecordType { get; init; }

    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();

    public string Checksum { get; init; } = "";
    public long? SizeBytes { get; init; }
    public int DownloadCount { get; init; }

    public string BundleUrl { get; init; } = "";
    public string? BundleKey { get; init; }
    public string? ThumbUrl { get; init; }
    public string? PreviewUrl { get; init; }
    public bool PremiumTier { get; init; }
    public bool NowPlaying { get; init; }

    // win_* fields describe the Windows bundle of a shader row.
    public string WinBundleUrl { get; init; } = "";
    public string? WinBundleKey { get; init; }
    public string WinChecksum { get; init; } = "";
    public long? WinSizeBytes { get; init; }
    public DateTimeOffset? Created { get; init; }

    bool IsShader => RecordType == "metal";

    /// <summary>What the Windows engine will do with this bundle.</summary>
    public WallpaperType? WindowsType => RecordType switch
    {
        "video" => WallpaperType.Video,
        "web"   => WallpaperType.Web,
        "image" => WallpaperType.Image,
        // A shader row has a Windows build only once win_checksum is set.
        "metal" => WinChecksum.Length == 0 ? null : WallpaperType.Hlsl,
        _       => null,
    };

    /// <summary>The hash of the Windows bundle. For a shader row that is win_checksum.</summary>
    public string WindowsChecksum => IsShader ? WinChecksum : Checksum;

    /// <summary>Size of the Windows bundle. For a shader row that is win_size_bytes.</summary>
    public long? WindowsSize => IsShader ? WinSizeBytes : SizeBytes;

    /// <summary>The bundle URL for Windows. For a shader row that is win_bundle_url.</summary>
    public string WindowsBundleUrl => IsShader ? WinBundleUrl : BundleUrl;

    /// <summary>The bundle key for Windows, or null when it is empty. For a shader row
    /// that is win_bundle_key.</summary>
    public string? WindowsBundleKey =>
        IsShader
            ? (string.IsNullOrEmpty(WinBundleKey) ? null : WinBundleKey)
            : (string.IsNullOrEmpty(BundleKey) ? null : BundleKey);

    /// <summary>The file name of the bundle without its extension, taken from the bundle
    /// key or, when that is empty, from the bundle URL.</summary>
    public string BundleStem
    {
        get
        {
            // Both slash kinds split, so a key built with either separator yields the same stem
            // that ParseList matches against the bundled set.
            var name = (string.IsNullOrEmpty(BundleKey) ? BundleUrl : BundleKey)
                .Split('/', '\\')
                .LastOrDefault() ?? "";
            var dot = name.LastIndexOf('.');
            // A dot at position 0 is kept, so ".env" stays ".env" while "a/b/wave.zip" gives
            // "wave"; a name with no dot is returned whole.
            return dot <= 0 ? name : name[..dot];
        }
    }

    /// <summary>Parse one element. Null for a non-object or a row missing its id, title,
    /// or type.</summary>
    public static CatalogItem? Parse(JsonElement r)
    {
        // Parse returns null rather than throwing, which lets ParseList drop one bad row and keep
        // the rest.
        if (r.ValueKind != JsonValueKind.Object) return null;
        if (Str(r, "id") is not { } id || Str(r, "title") is not { } title ||
            Str(r, "type") is not { } type)
            return null;

        // Non-string tag entries are skipped silently, not treated as an error.
        var tags = r.TryGetProperty("tags", out var t) && t.ValueKind == JsonValueKind.Array
            ? t.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
               .Select(x => x.GetString()!).ToList()
            : [];

        // Timestamps may arrive with a space between date and time, so it becomes 'T' before
        // parsing; a zone-less value is read as UTC, and an unparsable one leaves Created null.
        var created = Str(r, "created") is { } s &&
                      DateTimeOffset.TryParse(s.Replace(' ', 'T'),
                          CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
            ? d : (DateTimeOffset?)null;

        return new CatalogItem
        {
            Id             = id,
            Title          = title,
            AuthorHandle   = Str(r, "author_handle"),
            RecordType     = type,
            Tags           = tags,
            Checksum       = Str(r, "checksum") ?? "",
            SizeBytes      = Num(r, "size_bytes"),
            DownloadCount  = (int?)Num(r, "download_count") ?? 0,
            BundleUrl      = Str(r, "bundle_url") ?? "",
            BundleKey      = Str(r, "bundle_key"),
            ThumbUrl       = Empty(Str(r, "thumb_url")),
            PreviewUrl     = Empty(Str(r, "preview_url")),
            PremiumTier    = Str(r, "tier") == "premium",
            NowPlaying     = Bool(r, "now_playing"),
            WinBundleUrl   = Str(r, "win_bundle_url") ?? "",
            WinBundleKey   = Str(r, "win_bundle_key"),
            WinChecksum    = Str(r, "win_checksum") ?? "",
            WinSizeBytes   = Num(r, "win_size_bytes"),
            Created        = created,
        };
    }

    /// <summary>
    /// Folds "" into null so callers test the URL with a single null check.
    /// </summary>
    static string? Empty(string? s) => string.IsNullOrEmpty(s) ? null : s;

    /// <summary>Parse the index document. Order is kept as served. Bad rows drop;
    /// the rest survive.</summary>
    public static List<CatalogItem> ParseList(ReadOnlySpan<byte> json,
        bool windowsOnly = true, IReadOnlySet<string>? bundled = null)
    {
        // A malformed document throws here instead of returning an empty list; only a missing or
        // non-array "items" gives [].
        using var doc = JsonDocument.Parse(json.ToArray());
        if (!doc.RootElement.TryGetProperty("items", out var items) ||
            items.ValueKind != JsonValueKind.Array)
            return [];
        return items.EnumerateArray()
            .Select(Parse)
            .OfType<CatalogItem>()
            // Hide what this build cannot install, unless a copy is bundled.
            .Where(i => !windowsOnly || i.AvailableOnWindows || (bundled?.Contains(i.BundleStem) ?? false))
            .ToList();
    }

    static string? Str(JsonElement r, string k) =>
        r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Numbers are read as double and truncated toward zero, so 1024.9 gives 1024 and a fractional
    /// size never rejects the row.
    /// </summary>
    static long? Num(JsonElement r, string k) =>
        r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number &&
        v.TryGetDouble(out var d) ? (long)d : null;

    static bool Bool(JsonElement r, string k) =>
        r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
}
