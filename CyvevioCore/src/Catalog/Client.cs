using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using Cyvevio.Core.Licensing;

namespace Cyvevio.Core.Catalog;

public sealed class PremiumLockedException : Exception
{
    public PremiumLockedException() : base("This wallpaper is Premium.")
    {
    }
}

/// <summary>
/// Reads and downloads from the wallpaper catalog served by PocketBase. The public list and rotation
/// reads send no <c>Authorization</c> header — only the premium bundle download goes through
/// the license client's signed POST.
/// </summary>
public sealed class CatalogClient
{
    /// <summary>
    /// One HttpClient serves the public reads, the signed premium POST and the counter, so default
    /// headers set on it reach all of them.
    /// </summary>
    private HttpClient _http;

    /// <summary>Default catalog host.</summary>
    public const string DefaultPocketBaseUrl = "https://workshop.example";

    /// <summary>Capabilities announced with every list read.</summary>
    public const string Capabilities = "audio,uniforms3,image";

    private readonly string _base;
    private readonly Func<DateTimeOffset> _now;
    private readonly Dictionary<string, (DateTimeOffset At, List<CatalogItem> Items)> _memo;
    private (DateTimeOffset At, CatalogRotation? Rotation)? _rotation;

    /// <summary>Memo lifetime for one (search, sort) list read.</summary>
    public static readonly TimeSpan MemoTtl = TimeSpan.FromSeconds(60);

    /// <summary>Rotation is re-read at most every five minutes.</summary>
    public static readonly TimeSpan RotationTtl = TimeSpan.FromMinutes(5);

    /// <param name="pocketBaseUrl">Base URL of the PocketBase instance.</param>
    public CatalogClient(HttpClient http, string pocketBaseUrl, Func<DateTimeOffset>? clock = null)
    {
        _http = http;
        // The trailing slash is trimmed because every URL below appends a path that starts with
        // "/".
        _base = pocketBaseUrl.TrimEnd('/');
        _now = clock ?? (() => DateTimeOffset.UtcNow);
        _memo = new(StringComparer.Ordinal);
        Bundled = new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>Filter string only; PB maps sort to its own fields. <paramref name="search"/> substring-matches title.</summary>
    public string ListUrl(string search, CatalogSort sort)
    {
        var filter = "status='published'";
        // Backslashes and single quotes are stripped before the term goes inside the quoted filter
        // literal, so a search cannot close the quote. A search of only such characters becomes
        // empty and adds no title clause.
        var q = search.Trim().Replace("\\", "").Replace("'", "");
        if (q.Length > 0) filter += " && title~'" + q + "'";
        // The whole URL is the memo key, so each distinct search and sort pair is cached
        // separately; trimming makes " rain " share an entry with "rain".
        return $"{_base}/api/collections/wallpapers/records?perPage=200&sort={(sort == CatalogSort.Popular ? "-download_count" : "-created")}&filter={Uri.EscapeDataString(filter)}&caps={Uri.EscapeDataString(Capabilities)}&platform=windows";
    }

    // ------------------------------------------------------------------
    // Public reads
    // ------------------------------------------------------------------

    /// <summary>Handed to <see cref="CatalogItem.ParseList"/> with every list read.</summary>
    public IReadOnlySet<string> Bundled { get; set; }

    /// <summary>
    /// Browse feed (public), memoised per URL for <see cref="MemoTtl"/> unless <paramref name="force"/> is set.
    /// An HTTP failure throws so the caller falls back to whatever it already has on screen.
    /// </summary>
    public async Task<List<CatalogItem>> FetchAsync(string search = "", CatalogSort sort = CatalogSort.Newest,
                                                    CancellationToken ct = default, bool force = false)
    {
        var url = ListUrl(search, sort);
        // The lock guards only the dictionary. Two concurrent misses for the same URL both fetch,
        // and the later write wins.
        lock (_memo)
            if (!force && _memo.TryGetValue(url, out var hit) && _now() - hit.At < MemoTtl)
                return hit.Items;
        using var res = await _http.GetAsync(url, ct);
        if (!res.IsSuccessStatusCode)
            throw new HttpRequestException($"catalog HTTP {(int)res.StatusCode}", null, res.StatusCode);
        // Items are parsed with the Bundled set current at fetch time. Changing Bundled does not
        // affect entries already memoised until they expire or a forced read.
        var items = CatalogItem.ParseList(await res.Content.ReadAsByteArrayAsync(ct), true, Bundled);
        // The timestamp is taken after the response arrives, so the 60 seconds run from
        // completion, not from the request.
        lock (_memo) _memo[url] = (_now(), items);
        return items;
    }

    public string RotationUrl => _base + "/api/collections/rotation/records/active";

    /// <summary>Active rotation window, or <c>null</c> if none is published — a 404 means
    /// "no rotation right now".</summary>
    public async Task<CatalogRotation?> FetchRotationAsync(CancellationToken ct = default)
    {
        // Rotation state shares the memo lock, so one lock covers both caches.
        lock (_memo)
            if (_rotation is { } hit && _now() - hit.At < RotationTtl) return hit.Rotation;
        using var res = await _http.GetAsync(RotationUrl, ct);
        CatalogRotation? value = null;
        // A 404 is cached as null for the full five minutes, so a newly published rotation can
        // take up to RotationTtl to appear.
        if (res.StatusCode != HttpStatusCode.NotFound)
        {
            // Other failures throw before the cache is written, so the next call retries instead
            // of caching the error.
            if (!res.IsSuccessStatusCode)
                throw new HttpRequestException($"rotation HTTP {(int)res.StatusCode}", null, res.StatusCode);
            value = CatalogRotation.Parse(await res.Content.ReadAsByteArrayAsync(ct));
        }
        lock (_memo) _rotation = (_now(), value);
        return value;
    }

    // ------------------------------------------------------------------
    // Download
    // ------------------------------------------------------------------

    /// <summary>
    /// Streams a bundle to <paramref name="destination"/>.
    /// <exception cref="PremiumLockedException">Premium item with no bundle key, or the server's 401/402.</exception>
    /// </summary>
    public async Task DownloadAsync(CatalogItem item, bool premium, LicenseClient license, string destination,
                                    CancellationToken ct = default)
    {
        HttpResponseMessage res;
        if (premium)
        {
            // A premium item with no Windows bundle key fails locally as locked, without a
            // request.
            var key = item.WindowsBundleKey
                   ?? throw new PremiumLockedException();
            var req = license.SignedPost("/catalog/bundle", new JsonObject
            {
                ["device_id"] = license.DeviceId,
                ["item_id"] = item.Id,
                ["bundle_key"] = key,
            });
            // With ResponseHeadersRead the body stays open on the connection, so every exit path
            // must dispose res. The 401/402 branch does this before throwing.
            res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            if (res.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.PaymentRequired)
            {
                res.Dispose();
                throw new PremiumLockedException();
            }
        }
        else
        {
            // https only — a plain-HTTP bundle URL would be a silent downgrade.
            if (item.WindowsBundleUrl is not { } url || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || uri.Scheme != Uri.UriSchemeHttps)
                throw new HttpRequestException("catalog item has no https bundle URL");
            // Both paths leave res set here, and the using block below owns its disposal.
            res = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        }

        using (res)
        {
            if (!res.IsSuccessStatusCode)
                throw new HttpRequestException($"bundle HTTP {(int)res.StatusCode}", null, res.StatusCode);
            await using var input = await res.Content.ReadAsStreamAsync(ct);
            // File.Create overwrites any existing file. A failed copy leaves a partial file at the
            // destination.
            await using var output = File.Create(destination);
            await input.CopyToAsync(output, ct);
        }
    }

    // ------------------------------------------------------------------
    // Download counter (fire-and-forget)
    // ------------------------------------------------------------------
    public async Task IncrementDownloadAsync(string id, CancellationToken ct = default)
    {
        try
        {
            // The response is disposed and never checked, so a non-success status is ignored. Only
            // network errors and cancellation are swallowed; other exceptions still reach the
            // caller.
            using var res = await _http.PostAsync(_base + "/api/lw/increment/" + Uri.EscapeDataString(id), null, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
    }
}
