/*
 * Exercises CatalogClient against a FakeServer that records each request and answers from a lambda
 * the test controls. Covered: listing and filtering records, the one-minute memo of the list,
 * search escaping, the rotation lookup and its cache, free and premium bundle downloads, and the
 * download counter. Clocks are closures over a local now, so a test can step time forward. Premium
 * downloads go through a LicenseClient built with a TestSigner and an in-memory licence store.
 */
using System.Net;
using System.Text.Json.Nodes;
using Cyvevio.Core.Catalog;
using Cyvevio.Core.Licensing;
using Cyvevio.Core.Package;

namespace Cyvevio.Core.Tests;

/// <summary>The catalog client (list, rotation, download, counter) against answers the test builds.</summary>
public class CatalogClientTests
{
    /// <summary>
    /// No trailing slash here; the first test passes Base + "/" and expects the same URL, so the
    /// client copes with either form.
    /// </summary>
    const string Base = "https://catalog.test";
    /// <summary>
    /// Expected popular list URL for an empty search: 200 per page, sorted by descending
    /// download_count, filtered to published records, with the capability and platform parameters
    /// percent-encoded.
    /// </summary>
    const string ListUrl = Base + "/api/collections/wallpapers/records?perPage=200&sort=-download_count"
                         + "&filter=status%3D%27published%27&caps=audio%2Cuniforms3%2Cimage&platform=windows";

    /// <summary>
    /// Fixture records: r1 is a web item with a numeric tag and a fractional size. r2 is a metal
    /// item with win_ fields. r3 has only a mac key. r4's key has the stem "audio-pulse", which is
    /// in the bundled set. r5 has no title or bundle, followed by a bare string.
    /// </summary>
    const string Records = """
        { "page": 1, "items": [
          { "id": "r1", "title": "Rain", "type": "web", "author_handle": "ana", "tags": ["nature", 3],
            "checksum": "sha256-aa", "size_bytes": 1024.9, "download_count": 7, "bundle_url": "https://cdn.test/web/rain.zip",
            "bundle_key": "web/rain.zip", "thumb_url": "", "tier": "premium", "now_playing": true, "created": "2025-01-02 03:04:05.678Z" },
          { "id": "r2", "title": "Plasma", "type": "metal", "checksum": "sha256-mac", "bundle_url": "https://cdn.test/mac/plasma.zip",
            "win_bundle_url": "https://cdn.test/win/plasma.zip", "win_bundle_key": "win/plasma.zip", "win_checksum": "sha256-win", "win_size_bytes": 99 },
          { "id": "r3", "title": "Mac only", "type": "metal", "bundle_key": "mac/orbit.zip" },
          { "id": "r4", "title": "Bundled", "type": "metal", "bundle_key": "mac/audio-pulse.zip" },
          { "id": "r5", "type": "video" },
          "junk"
        ] }
        """;

    static DateTimeOffset _now = DateTimeOffset.Parse("2025-03-01T12:00:00Z");

    [Fact]
    public async Task ListReadsPublishedWindowsItems()
    {
        var server = new FakeServer((_, _) => FakeServer.Json(HttpStatusCode.OK, Records));
        var client = new CatalogClient(server.Client(), Base + "/") { Bundled = new HashSet<string> { "audio-pulse" } };

        var items = await client.FetchAsync("", CatalogSort.Popular);

        var (request, _) = Assert.Single(server.Requests);
        Assert.Equal(HttpMethod.Get, request.Method);
        Assert.Equal(ListUrl, request.RequestUri!.AbsoluteUri);
        // List requests are sent without an Authorization header.
        Assert.False(request.Headers.Contains("Authorization"));
        // r3, r5 and the bare string are dropped; r4 survives only through the bundled set.
        Assert.Equal(["r1", "r2", "r4"], items.Select(i => i.Id));

        var rain = items[0];
        Assert.Equal((WallpaperType?)WallpaperType.Web, rain.WindowsType);
        // The 1024.9 size is truncated to 1024, an empty thumb_url reads as null, and tier
        // "premium" sets PremiumTier. The non-string tag 3 is dropped, and the space-separated
        // created date still parses.
        Assert.Equal(("ana", (long?)1024L, 7, true, true, (string?)null), (rain.AuthorHandle, rain.WindowsSize, rain.DownloadCount, rain.PremiumTier, rain.NowPlaying, rain.ThumbUrl));
        Assert.Equal(["nature"], rain.Tags);
        Assert.Equal(DateTimeOffset.Parse("2025-01-02T03:04:05.678Z"), rain.Created);
        Assert.Equal("rain", rain.BundleStem);

        var plasma = items[1];
        // A metal record carrying win_ fields becomes Hlsl on Windows, and every Windows value
        // comes from its win_ counterpart.
        Assert.Equal((WallpaperType?)WallpaperType.Hlsl, plasma.WindowsType);
        Assert.Equal(("sha256-win", "https://cdn.test/win/plasma.zip", "win/plasma.zip", 99L),
            (plasma.WindowsChecksum, plasma.WindowsBundleUrl, plasma.WindowsBundleKey, plasma.WindowsSize));
        Assert.Null(items[2].WindowsType);   // kept only because a copy is bundled
    }

    [Fact]
    public async Task ListIsMemoisedForAMinuteAndFailuresThrow()
    {
        // Captured by the handler so the test can change later answers.
        var status = HttpStatusCode.OK;
        var server = new FakeServer((_, _) => FakeServer.Json(status, Records));
        var now = _now;
        var client = new CatalogClient(server.Client(), Base, () => now);

        var first = await client.FetchAsync("", CatalogSort.Popular);
        // At 59 s the same list instance comes back with no new request. At 61 s a request goes
        // out, and a 502 surfaces as HttpRequestException carrying the status.
        now += TimeSpan.FromSeconds(59);
        Assert.Same(first, await client.FetchAsync("", CatalogSort.Popular));
        Assert.Single(server.Requests);

        now += TimeSpan.FromSeconds(2);
        status = HttpStatusCode.BadGateway;
        var e = await Assert.ThrowsAsync<HttpRequestException>(() => client.FetchAsync("", CatalogSort.Popular));
        Assert.Equal(HttpStatusCode.BadGateway, e.StatusCode);
        Assert.Equal(2, server.Requests.Count);
    }

    [Fact]
    public void SearchCannotCloseTheFilterQuote()
    {
        var client = new CatalogClient(new HttpClient(), Base);
        // " it's \\rain " loses its apostrophe and backslash and is trimmed to "its rain", so it
        // cannot end the quoted title~ clause; Newest sorts by -created.
        var url = client.ListUrl(" it's \\rain ", CatalogSort.Newest);
        Assert.Contains("sort=-created&filter=" + Uri.EscapeDataString("status='published' && title~'its rain'") + "&", url);
    }

    [Fact]
    public async Task RotationAbsentIsCachedAndAPublishedOneIsRead()
    {
        // The answers are served in order: 404, then 500, then a published rotation.
        var answers = new Queue<HttpResponseMessage>([
            new HttpResponseMessage(HttpStatusCode.NotFound),
            new HttpResponseMessage(HttpStatusCode.InternalServerError),
            FakeServer.Json(HttpStatusCode.OK, """
                { "wallpaper_ids": ["r1", "", "r1", "R2"], "starts_at": "2025-03-01 10:00:00+02:00",
                  "ends_at": "2025-03-08T08:00:00Z", "headline": "Rain week" }
                """),
        ]);
        var server = new FakeServer((_, _) => answers.Dequeue());
        var now = _now;
        var client = new CatalogClient(server.Client(), Base, () => now);

        // A 404 means no rotation, and that absence is cached: the second call sends nothing.
        Assert.Null(await client.FetchRotationAsync());
        Assert.Null(await client.FetchRotationAsync());
        Assert.Single(server.Requests);
        Assert.Equal(Base + "/api/collections/rotation/records/active", server.Requests[0].Request.RequestUri!.AbsoluteUri);

        // After RotationTtl the 500 throws, and the next call reaches the JSON answer.
        now += CatalogClient.RotationTtl;
        await Assert.ThrowsAsync<HttpRequestException>(() => client.FetchRotationAsync());
        var rotation = await client.FetchRotationAsync();   // the failure was not cached

        Assert.NotNull(rotation);
        // The empty id is dropped and the duplicate r1 merged, while "R2" keeps its case.
        Assert.Equal(new HashSet<string> { "r1", "R2" }, rotation.RecordIds);
        Assert.Equal("Rain week", rotation.Headline);
        // starts_at 10:00+02:00 is 08:00Z: active from that instant inclusive, and inactive at
        // EndsAt itself.
        Assert.True(rotation.IsActive(DateTimeOffset.Parse("2025-03-01T08:00:00Z")));
        Assert.False(rotation.IsActive(DateTimeOffset.Parse("2025-03-01T07:59:59Z")));
        Assert.False(rotation.IsActive(rotation.EndsAt));
        // Contains matches ids case-sensitively, so "r2" misses "R2".
        Assert.False(rotation.Contains("r2", now));
    }

    /// <summary>
    /// A web record r1 whose bundle URL and key each test chooses.
    /// </summary>
    static CatalogItem Item(string url, string? key = "web/rain.zip") =>
        new() { Id = "r1", Title = "Rain", RecordType = "web", BundleUrl = url, BundleKey = key };

    /// <summary>
    /// The device id and fixed clock are what the premium request body and signature are checked
    /// against.
    /// </summary>
    static LicenseClient License(HttpClient http, TestSigner signer) =>
        new(http, "https://license.test", "win:DEVICE", signer, new MemoryLicenseStore(), () => _now);

    [Fact]
    public async Task FreeDownloadStreamsTheHttpsBundle()
    {
        byte[] zip = [0x50, 0x4B, 3, 4, 9, 9, 9];
        var server = new FakeServer((_, _) => FakeServer.Bytes(zip));
        using var signer = new TestSigner();
        var client = new CatalogClient(server.Client(), Base);
        using var dir = new TempDir();
        var destination = Path.Combine(dir.Path, "rain.livewallpaper");

        // A free download GETs the bundle URL and writes the bytes as they came.
        await client.DownloadAsync(Item("https://cdn.test/web/rain.zip"), false, License(server.Client(), signer), destination);

        Assert.Equal(zip, File.ReadAllBytes(destination));
        Assert.Equal("https://cdn.test/web/rain.zip", Assert.Single(server.Requests).Request.RequestUri!.AbsoluteUri);
        // A plain http URL is refused with HttpRequestException before any request; the count
        // stays at one.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            client.DownloadAsync(Item("http://cdn.test/web/rain.zip"), false, License(server.Client(), signer), destination));
        Assert.Single(server.Requests);
    }

    [Fact]
    public async Task PremiumDownloadIsASignedPostToTheLicenceBackend()
    {
        var status = HttpStatusCode.PaymentRequired;
        var server = new FakeServer((_, _) => status == HttpStatusCode.OK ? FakeServer.Bytes([1, 2, 3]) : new HttpResponseMessage(status));
        using var signer = new TestSigner();
        var client = new CatalogClient(server.Client(), Base);
        var license = License(server.Client(), signer);
        using var dir = new TempDir();
        var destination = Path.Combine(dir.Path, "rain.livewallpaper");

        // A premium download ignores the empty BundleUrl and POSTs to the licence backend. A 402
        // answer becomes PremiumLockedException.
        await Assert.ThrowsAsync<PremiumLockedException>(() => client.DownloadAsync(Item(""), true, license, destination));
        var (request, body) = Assert.Single(server.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("https://license.test/catalog/bundle", request.RequestUri!.AbsoluteUri);
        var json = JsonNode.Parse(body)!;
        Assert.Equal(("win:DEVICE", "r1", "web/rain.zip", "windows"),
            ((string?)json["device_id"], (string?)json["item_id"], (string?)json["bundle_key"], (string?)json["platform"]));
        // The signature header is base64 and must verify against the exact UTF-8 body bytes.
        Assert.True(signer.Verify(System.Text.Encoding.UTF8.GetBytes(body),
            Convert.FromBase64String(request.Headers.GetValues("x-cyvevio-signature").Single())));

        status = HttpStatusCode.OK;
        await client.DownloadAsync(Item(""), true, license, destination);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(destination));

        status = HttpStatusCode.InternalServerError;
        // A 500 is a plain HttpRequestException, not a lock.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.DownloadAsync(Item(""), true, license, destination));
        // No bundle key: locked without asking.
        await Assert.ThrowsAsync<PremiumLockedException>(() => client.DownloadAsync(Item("", key: ""), true, license, destination));
        // Three requests in all: the keyless attempt sent none.
        Assert.Equal(3, server.Requests.Count);
    }

    [Fact]
    public async Task CounterPostsAndSwallowsFailures()
    {
        var fail = false;
        // The first call gets a 500 and the second has the handler throw; neither may reach the
        // test as an exception.
        var server = new FakeServer((_, _) => fail ? throw new HttpRequestException("offline") : new HttpResponseMessage(HttpStatusCode.InternalServerError));
        var client = new CatalogClient(server.Client(), Base);

        await client.IncrementDownloadAsync("r 1/x");
        fail = true;
        await client.IncrementDownloadAsync("r1");

        Assert.Equal(HttpMethod.Post, server.Requests[0].Request.Method);
        // The id is escaped as one path segment, space to %20 and slash to %2F; OriginalString
        // shows it as sent.
        Assert.Equal(Base + "/api/lw/increment/r%201%2Fx", server.Requests[0].Request.RequestUri!.OriginalString);
    }
}
