/*
 * Drives LicenseClient against an in-process fake backend. For every request, FakeServer calls
 * _answer with the parsed JSON body; tests swap _answer, then check the client's results and the
 * requests recorded in _server.Requests. Time comes only from the mutable _now through the clock
 * delegate, so tests cover expiry, refresh, polling deadlines and ping spacing by moving it.
 * Licence state lives in the in-memory store, which tests set directly or inspect after calls.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Cyvevio.Core.Licensing;

namespace Cyvevio.Core.Tests;

/// <summary>
/// The licence client against a backend the test plays. Tokens are signed with a key generated
/// here and verified through the constructor's publicKey parameter; nothing else is bypassed.
/// </summary>
public sealed class LicenseClientTests : IDisposable
{
    /// <summary>
    /// The id every request and issued token carries here; tokens for any other id are refused.
    /// </summary>
    const string Device = "win:4C4C4544-0042-3510-8052-B4C04F564433";
    readonly TokenIssuer _issuer = new();
    readonly TestSigner _signer = new();
    readonly MemoryLicenseStore _store = new();
    /// <summary>
    /// A fixed start, so token expiry and ts values are deterministic; tests advance it instead of
    /// waiting.
    /// </summary>
    DateTimeOffset _now = DateTimeOffset.Parse("2025-03-01T12:00:00Z");
    /// <summary>
    /// The backend answers 404 to everything until a test replaces this.
    /// </summary>
    Func<HttpRequestMessage, JsonNode?, HttpResponseMessage> _answer = (_, _) => new HttpResponseMessage(HttpStatusCode.NotFound);
    readonly FakeServer _server;
    readonly LicenseClient _client;

    public LicenseClientTests()
    {
        // The lambda reads _answer at call time, so a test can change the backend after the client
        // is built. An empty body reaches it as null.
        _server = new FakeServer((r, body) => _answer(r, body.Length > 0 ? JsonNode.Parse(body) : null));
        // The last argument makes tokens from _issuer verify. The clock delegate returns whatever
        // _now holds at the moment of the call.
        _client = new LicenseClient(_server.Client(), "https://license.test/", Device, _signer, _store, () => _now, _issuer.PublicKey);
    }

    public void Dispose()
    {
        _issuer.Dispose();
        _signer.Dispose();
    }

    static HttpResponseMessage Ok(string json) => FakeServer.Json(HttpStatusCode.OK, json);
    static HttpResponseMessage Status(HttpStatusCode code, string json = "{}") => FakeServer.Json(code, json);
    /// <summary>
    /// Issues a token for this device that expires 30 days from now unless another life is given.
    /// </summary>
    string Valid(TimeSpan? life = null) => _issuer.Issue(Device, _now + (life ?? TimeSpan.FromDays(30)));

    /// <summary>Serves /license with the given token and /activate with the given status.</summary>
    void Backend(string? token, HttpStatusCode activate = HttpStatusCode.OK) => _answer = (r, _) => r.RequestUri!.AbsolutePath switch
    {
        "/license" => token is null ? Status(HttpStatusCode.NotFound) : Ok($$"""{"license":"{{token}}"}"""),
        "/activate" => Status(activate),
        _ => Status(HttpStatusCode.NotFound),
    };

    [Fact]
    public async Task FetchCachesAVerifiedTokenFromASignedRequest()
    {
        Backend(Valid());

        var claims = await _client.FetchAsync();

        Assert.NotNull(claims);
        Assert.Equal((Device, true, "lifetime"), (claims.DeviceId, claims.Premium, claims.Plan));
        Assert.True(_client.IsPremium);
        Assert.NotNull(_store.Token);

        var (request, body) = Assert.Single(_server.Requests);
        Assert.Equal((HttpMethod.Post, "https://license.test/license"), (request.Method, request.RequestUri!.AbsoluteUri));
        Assert.Equal("application/json", request.Content!.Headers.ContentType!.MediaType);
        var json = JsonNode.Parse(body)!.AsObject();
        // The body keys come in this fixed order. ts is Unix seconds from the clock, and
        // device_key is the signer's X9.63 public key in base64.
        Assert.Equal(["device_id", "platform", "ts", "device_key"], json.Select(kv => kv.Key));
        Assert.Equal((Device, "windows", _now.ToUnixTimeSeconds(), Convert.ToBase64String(_signer.PublicKeyX963)),
            ((string?)json["device_id"], (string?)json["platform"], (long)json["ts"]!, (string?)json["device_key"]));
        // The header holds a base64 signature over the exact body bytes sent, and it is verified
        // against those raw bytes as received.
        var signature = Convert.FromBase64String(request.Headers.GetValues("x-cyvevio-signature").Single());
        Assert.True(_signer.Verify(Encoding.UTF8.GetBytes(body), signature));
    }

    /// <summary>
    /// Each name picks a bad token: wrong signing key, wrong device, exp equal to now, a new
    /// payload under a valid signature, no token structure, or no exp claim.
    /// </summary>
    public static TheoryData<string> Refused() => ["other key", "other device", "expired", "tampered", "not a token", "no exp"];

    [Theory]
    [MemberData(nameof(Refused))]
    public async Task TokensThatDoNotVerifyAreNeitherReturnedNorCached(string which)
    {
        // A good token is cached first, to show that a bad answer leaves it in place.
        Backend(Valid());
        await _client.FetchAsync();
        var good = _store.Token;

        using var stranger = new TokenIssuer();
        var valid = Valid();
        // For "tampered", the valid token's part from its first dot onward is kept, so only the
        // payload in front of it changes.
        Backend(which switch
        {
            "other key" => stranger.Issue(Device, _now.AddDays(30)),
            "other device" => _issuer.Issue("win:00000000-0000-0000-0000-000000000001", _now.AddDays(30)),
            "expired" => _issuer.Issue(Device, _now),
            "tampered" => Base64Url.Encode(Encoding.UTF8.GetBytes($$"""{"device_id":"{{Device}}","exp":9999999999,"premium":true}""")) + valid[valid.IndexOf('.')..],
            "not a token" => "abc",
            _ => _issuer.Issue($$"""{"device_id":"{{Device}}","premium":true}"""),
        });

        // Refused tokens give null, leave the cached token untouched and do not end premium.
        Assert.Null(await _client.FetchAsync());
        Assert.Equal(good, _store.Token);
        Assert.True(_client.IsPremium);
    }

    [Fact]
    public async Task TheAppsClientAcceptsOnlyTheProductionKey()
    {
        // Premium.cs builds the client without a public key.
        var app = new LicenseClient(_server.Client(), "https://license.test", Device, _signer, _store, () => _now);
        // This client shares the store and server but has no test key, so _issuer's tokens never
        // verify for it. They fail whether fetched or already stored, while _client still reads
        // the stored token as premium.
        Backend(Valid());

        Assert.Null(await app.FetchAsync());
        Assert.False(app.IsPremium);
        _store.Token = Valid();
        Assert.False(app.IsPremium);
        Assert.True(_client.IsPremium);
    }

    [Fact]
    public async Task ATokenExpiresWithTimeAndNonPremiumDoesNotCount()
    {
        // The token has one hour of life. At exactly the expiry time it no longer counts, and
        // Claims returns null as well.
        _store.Token = Valid(TimeSpan.FromHours(1));
        Assert.True(_client.IsPremium);
        _now += TimeSpan.FromHours(1);
        Assert.False(_client.IsPremium);
        Assert.Null(_client.Claims());

        // A verified token with premium false is returned by FetchAsync but does not make
        // IsPremium true.
        Backend(_issuer.Issue(Device, _now.AddDays(30), premium: false));
        Assert.NotNull(await _client.FetchAsync());
        Assert.False(_client.IsPremium);
    }

    [Fact]
    public async Task UnauthorizedMarksAKeyMismatchUntilTheNextAnswer()
    {
        // A 401 gives null and sets KeyMismatch; the next successful fetch clears it.
        _answer = (_, _) => Status(HttpStatusCode.Unauthorized);
        Assert.Null(await _client.FetchAsync());
        Assert.True(_client.KeyMismatch);

        Backend(Valid());
        await _client.FetchAsync();
        Assert.False(_client.KeyMismatch);

        // A network failure returns null without clearing the cached token, so premium survives
        // while offline.
        _answer = (_, _) => throw new HttpRequestException("offline");
        Assert.Null(await _client.FetchAsync());
        Assert.True(_client.IsPremium);
    }

    [Fact]
    public async Task RefreshFetchesOnlyNearExpiry()
    {
        // With six days left the token is not near expiry, so no request goes out. A day later,
        // with five left, the refresh fetches and stores the new token.
        var fresh = Valid();
        Backend(fresh);
        _store.Token = Valid(TimeSpan.FromDays(6));
        await _client.RefreshIfNeededAsync();
        Assert.Empty(_server.Requests);

        _now += TimeSpan.FromDays(1);
        await _client.RefreshIfNeededAsync();
        Assert.Single(_server.Requests);
        Assert.Equal(fresh, _store.Token);
    }

    [Fact]
    public async Task ActivateStoresTheOrderAndFetchesTheLicence()
    {
        Backend(Valid());

        // The order code is trimmed and sent to /activate in a signed body, and only then is the
        // licence fetched.
        var claims = await _client.ActivateAsync("  ORDER-42 ");

        Assert.True(claims.Premium);
        Assert.Equal("ORDER-42", _client.OrderCode);
        Assert.Equal(["/activate", "/license"], _server.Requests.Select(r => r.Request.RequestUri!.AbsolutePath));
        var body = JsonNode.Parse(_server.Requests[0].Body)!;
        Assert.Equal((Device, "ORDER-42"), ((string?)body["device_id"], (string?)body["order_id"]));
        Assert.True(_server.Requests[0].Request.Headers.Contains("x-cyvevio-signature"));
    }

    [Theory]
    [InlineData(HttpStatusCode.NotFound, ActivationError.OrderNotFound)]
    [InlineData(HttpStatusCode.Forbidden, ActivationError.OrderInactive)]
    [InlineData(HttpStatusCode.Conflict, ActivationError.CapReached)]
    [InlineData(HttpStatusCode.BadGateway, ActivationError.Http)]
    public async Task ActivationRefusals(HttpStatusCode status, ActivationError error)
    {
        // /license would hand out a valid token, yet each refusal leaves no order code and no
        // premium.
        Backend(Valid(), activate: status);
        var e = await Assert.ThrowsAsync<ActivationException>(() => _client.ActivateAsync("ORDER-42"));
        // The exception carries both the mapped kind and the raw HTTP status.
        Assert.Equal((error, (int)status), (e.Kind, e.Status));
        Assert.Null(_client.OrderCode);
        Assert.False(_client.IsPremium);
    }

    [Fact]
    public async Task ActivationOfflineOrWithoutAUsableLicence()
    {
        // A network failure during activation becomes BackendUnavailable.
        _answer = (_, _) => throw new HttpRequestException("offline");
        Assert.Equal(ActivationError.BackendUnavailable, (await Assert.ThrowsAsync<ActivationException>(() => _client.ActivateAsync("A"))).Kind);

        // Activation succeeds, but the licence belongs to another device, so the result is
        // Unusable.
        Backend(_issuer.Issue("win:someone-else", _now.AddDays(1)));
        Assert.Equal(ActivationError.Unusable, (await Assert.ThrowsAsync<ActivationException>(() => _client.ActivateAsync("A"))).Kind);
        Assert.Equal("A", _client.OrderCode);   // activated on the backend; a later fetch can still pick it up
    }

    [Fact]
    public async Task DeactivateAlwaysDropsTheLocalLicence()
    {
        // Deactivation clears the token and order code either way. It returns true on a 2xx from
        // /deactivate and false when offline.
        _store.Token = Valid();
        _store.OrderCode = "ORDER-42";
        _answer = (_, _) => Ok("{}");
        Assert.True(await _client.DeactivateAsync());
        Assert.Equal("https://license.test/deactivate", Assert.Single(_server.Requests).Request.RequestUri!.AbsoluteUri);
        Assert.Equal(((string?)null, (string?)null, false), (_store.Token, _client.OrderCode, _client.IsPremium));

        _store.Token = Valid();
        _answer = (_, _) => throw new HttpRequestException("offline");
        Assert.False(await _client.DeactivateAsync());
        Assert.Null(_store.Token);
    }

    [Fact]
    public async Task CheckoutOpensOnTheRailAndIsPersisted()
    {
        _answer = (_, _) => Ok("""{"order_nsu":"NSU-1","url":"https://pay.test/c/1"}""");

        // pt-BR selects the infinitepay rail. The email is trimmed, and the request goes out
        // unsigned.
        var checkout = await _client.StartCheckoutAsync(Rails.Default("pt-BR"), " ana@example.com ", "pt", "SAVE10");

        Assert.Equal(new Checkout("NSU-1", "https://pay.test/c/1", "lifetime"), checkout);
        Assert.Equal(checkout, _client.PendingCheckout);
        var (request, body) = Assert.Single(_server.Requests);
        Assert.Equal("https://license.test/checkout/infinitepay", request.RequestUri!.AbsoluteUri);
        Assert.False(request.Headers.Contains("x-cyvevio-signature"));
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse("""
            {"plan":"lifetime","device_id":"win:4C4C4544-0042-3510-8052-B4C04F564433","email":"ana@example.com","platform":"windows","lang":"pt","coupon":"SAVE10"}
            """), JsonNode.Parse(body)));

        // en-US selects the stripe rail. Here "fr" is sent as "en", and the empty coupon is left
        // out of the body.
        await _client.StartCheckoutAsync(Rails.Default("en-US"), "ana@example.com", "fr", "");
        Assert.Equal("https://license.test/checkout/stripe", _server.Requests[1].Request.RequestUri!.AbsoluteUri);
        var second = JsonNode.Parse(_server.Requests[1].Body)!.AsObject();
        Assert.Equal("en", (string?)second["lang"]);
        Assert.False(second.ContainsKey("coupon"));
    }

    [Theory]
    [InlineData(400, """{"error":"invalid_coupon","message":"Cupom expirado"}""", ActivationError.Coupon, "Cupom expirado")]
    [InlineData(500, """{"error":"stripe down"}""", ActivationError.Http, null)]
    [InlineData(200, """{"order_nsu":"NSU-1","url":"http://pay.test/c/1"}""", ActivationError.Unusable, null)]
    [InlineData(200, """{"url":"https://pay.test/c/1"}""", ActivationError.Unusable, null)]
    public async Task CheckoutRefusals(int status, string json, ActivationError error, string? detail)
    {
        // A 400 with error invalid_coupon becomes Coupon, with the backend's message as Detail. A
        // 500 is Http, and a 200 whose url is not https or that lacks order_nsu is Unusable. No
        // case leaves a pending checkout.
        _answer = (_, _) => Status((HttpStatusCode)status, json);
        var e = await Assert.ThrowsAsync<ActivationException>(() => _client.StartCheckoutAsync(Rail.Usd, "a@b.co", "en", "X"));
        Assert.Equal((error, detail), (e.Kind, e.Detail));
        Assert.Null(_client.PendingCheckout);
    }

    [Fact]
    public async Task CouponIsQuotedOrRefusedWithTheBackendsWords()
    {
        // The fake backend knows only SAVE10, so the first quote succeeds only because " SAVE10 "
        // is trimmed.
        _answer = (_, body) => (string?)body!["code"] == "SAVE10"
            ? Ok("""{"code":"SAVE10","discount":10}""")
            : Status(HttpStatusCode.NotFound, """{"message":"Unknown code"}""");

        Assert.Equal(new CouponQuote("SAVE10", 10), await _client.QuoteCouponAsync(" SAVE10 ", "a@b.co", "pt"));
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse("""{"code":"SAVE10","email":"a@b.co","lang":"pt"}"""), JsonNode.Parse(_server.Requests[0].Body)));
        Assert.Equal("/coupon", _server.Requests[0].Request.RequestUri!.AbsolutePath);

        var e = await Assert.ThrowsAsync<ActivationException>(() => _client.QuoteCouponAsync("NOPE", "a@b.co", "en"));
        Assert.Equal((ActivationError.Coupon, 404, "Unknown code"), (e.Kind, e.Status, e.Detail));

        // A discount that is not a number is refused as a coupon error instead of being returned.
        _answer = (_, _) => Ok("""{"code":"SAVE10","discount":"ten"}""");
        Assert.Equal(ActivationError.Coupon, (await Assert.ThrowsAsync<ActivationException>(() => _client.QuoteCouponAsync("SAVE10", "a@b.co", "en"))).Kind);
    }

    [Theory]
    [InlineData(200, """{"status":"paid"}""", CheckoutStatus.Paid)]
    [InlineData(200, """{"status":"pending"}""", CheckoutStatus.Pending)]
    [InlineData(200, """{"status":"inactive"}""", CheckoutStatus.Inactive)]
    [InlineData(200, """{"status":"refunded"}""", CheckoutStatus.Unknown)]
    [InlineData(200, "not json", CheckoutStatus.Unknown)]
    [InlineData(503, """{"status":"paid"}""", CheckoutStatus.Unknown)]
    public async Task CheckoutStatusIsRead(int status, string json, CheckoutStatus expected)
    {
        // Only paid, pending and inactive are recognised. Any other status, an unparsable body or
        // a non-success code reads as Unknown.
        _answer = (_, _) => new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(json) };
        Assert.Equal(expected, await _client.CheckoutStatusAsync("NSU-1"));
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse("""{"order_nsu":"NSU-1"}"""), JsonNode.Parse(_server.Requests[0].Body)));
        Assert.Equal("/checkout/status", _server.Requests[0].Request.RequestUri!.AbsolutePath);
    }

    [Fact]
    public async Task PollingActivatesAPaidOrder()
    {
        // Polling picks up the pending checkout from the store.
        _store.PendingCheckout = new Checkout("NSU-1", "https://pay.test/c/1", "lifetime");
        var token = Valid();
        var polls = 0;
        // Status is pending for two polls and paid on the third. The order is then activated with
        // its NSU as the order code, and the licence is fetched.
        _answer = (r, _) => r.RequestUri!.AbsolutePath switch
        {
            "/checkout/status" => Ok(++polls < 3 ? """{"status":"pending"}""" : """{"status":"paid"}"""),
            "/activate" => Ok("{}"),
            "/license" => Ok($$"""{"license":"{{token}}"}"""),
            _ => Status(HttpStatusCode.NotFound),
        };
        var waits = 0;

        // The wait delegate runs only between polls, so three polls mean two waits; it returns at
        // once instead of sleeping.
        Assert.True(await _client.PollCheckoutAsync((_, _) => { waits++; return Task.CompletedTask; }));

        Assert.Equal((3, 2), (polls, waits));
        Assert.Null(_client.PendingCheckout);
        Assert.Equal("NSU-1", _client.OrderCode);
        Assert.True(_client.IsPremium);
    }

    [Fact]
    public async Task PollingStopsOnAnInactiveOrderAndAtTheDeadline()
    {
        _store.PendingCheckout = new Checkout("NSU-1", "https://pay.test/c/1", "lifetime");
        _answer = (_, _) => Ok("""{"status":"inactive"}""");
        // An inactive status ends polling with false and drops the pending checkout.
        Assert.False(await _client.PollCheckoutAsync((_, _) => Task.CompletedTask));
        Assert.Null(_client.PendingCheckout);

        var pending = new Checkout("NSU-2", "https://pay.test/c/2", "lifetime");
        _store.PendingCheckout = pending;
        _answer = (_, _) => Ok("""{"status":"pending"}""");
        // Each wait advances the clock by the interval it is given, so the deadline passes without
        // real time. The extra request in the count is the inactive poll above.
        Assert.False(await _client.PollCheckoutAsync((wait, _) => { _now += wait; return Task.CompletedTask; }));
        Assert.Equal(pending, _client.PendingCheckout);   // kept for the next launch
        Assert.Equal(1 + 400, _server.Requests.Count);     // 20 minutes at one poll every 3 s
    }

    [Fact]
    public async Task PingGoesOutAtMostEveryTwentyHours()
    {
        var status = HttpStatusCode.OK;
        _answer = (_, _) => Status(status);

        // The first ping is due at once. It sends the app and OS versions with the device id and
        // stamps LastPing with the current time.
        Assert.True(await _client.PingIfDueAsync("1.2.3", "10.0.26100"));
        var body = JsonNode.Parse(_server.Requests[0].Body)!;
        Assert.Equal(("/ping", "1.2.3", "10.0.26100", Device),
            (_server.Requests[0].Request.RequestUri!.AbsolutePath, (string?)body["app_version"], (string?)body["os_version"], (string?)body["device_id"]));
        Assert.Equal(_now, _store.LastPing);

        // One second short of PingInterval the ping is not due, and nothing is sent.
        _now += LicenseClient.PingInterval - TimeSpan.FromSeconds(1);
        Assert.False(await _client.PingIfDueAsync("1.2.3", "10"));
        Assert.Single(_server.Requests);

        _now += TimeSpan.FromSeconds(1);
        // The ping is due again, but a 500 makes the call return false and, as the existing
        // comment below notes, is not stamped.
        status = HttpStatusCode.InternalServerError;
        Assert.False(await _client.PingIfDueAsync("1.2.3", "10"));
        status = HttpStatusCode.OK;
        Assert.True(await _client.PingIfDueAsync("1.2.3", "10"));   // a refused ping is not stamped
        Assert.Equal(3, _server.Requests.Count);
    }

    [Fact]
    public async Task LogsAreSentSignedAndAnswerWithAReference()
    {
        var files = new Dictionary<string, string> { ["cyvevio.log"] = "started\n", ["screensaver.log"] = "ok\n" };
        _answer = (_, _) => Ok("""{"ref":"K7Q2"}""");

        // The files go to /logs as a files object in a signed body, and the answer's ref comes
        // back as Reference.
        var result = await _client.SendLogsAsync(files, "1.2.3", "10.0");

        Assert.Equal(("K7Q2", (LogSendError?)null), (result.Reference, result.Error));
        var (request, body) = Assert.Single(_server.Requests);
        Assert.Equal("/logs", request.RequestUri!.AbsolutePath);
        Assert.True(request.Headers.Contains("x-cyvevio-signature"));
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse("""{"cyvevio.log":"started\n","screensaver.log":"ok\n"}"""), JsonNode.Parse(body)!["files"]));
    }

    /// <summary>
    /// Each case lists the expected error and status. Status is 0 when no status is reported: no
    /// files, offline, and also 429.
    /// </summary>
    public static TheoryData<string, LogSendError, int> LogFailures() => new()
    {
        { "nothing", LogSendError.NoLogs, 0 },
        { "429", LogSendError.TooMany, 0 },
        { "500", LogSendError.Http, 500 },
        { "200 without ref", LogSendError.Http, 200 },
        { "offline", LogSendError.Offline, 0 },
    };

    [Theory]
    [MemberData(nameof(LogFailures))]
    public async Task LogFailuresAreTold(string what, LogSendError error, int status)
    {
        _answer = (_, _) => what switch
        {
            "429" => Status(HttpStatusCode.TooManyRequests),
            "500" => Status(HttpStatusCode.InternalServerError),
            "200 without ref" => Ok("{}"),
            _ => throw new HttpRequestException("offline"),
        };
        // An empty file set fails with NoLogs before any request is made.
        var files = what == "nothing" ? new Dictionary<string, string>() : new Dictionary<string, string> { ["cyvevio.log"] = "x" };

        var result = await _client.SendLogsAsync(files, "1.2.3", "10.0");

        Assert.Equal(((string?)null, (LogSendError?)error, status), (result.Reference, result.Error, result.Status));
        Assert.Equal(what == "nothing" ? 0 : 1, _server.Requests.Count);
    }

    [Fact]
    public void WithoutASignerARequestGoesOutUnsigned()
    {
        // With a null signer, Build only adds platform: no ts, no device_key and no signature.
        var (body, signature) = DeviceRequest.Build(new JsonObject { ["device_id"] = Device }, null, _now);
        Assert.Null(signature);
        Assert.Equal($$"""{"device_id":"{{Device}}","platform":"windows"}""", Encoding.UTF8.GetString(body));
    }
}
