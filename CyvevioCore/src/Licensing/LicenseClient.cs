using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvevio.Core.Licensing;

/// <summary>
/// The PC side of the online licensing flow: fetches a license token from the backend over a
/// signed <c>/license</c> POST, verifies it against the public key and this device's id, and
/// activates/deactivates the device through the signed <c>/activate</c> and <c>/deactivate</c>
/// endpoints. Signing is done by the injected <see cref="IDeviceSigner"/>.
///
/// Cache lifecycle:
///   <list type="bullet">
///     <item>A fetch that verifies persists the token.</item>
///     <item>A fetch that doesn't verify (no token in the body, or a token that fails verification) leaves the cache untouched.</item>
///     <item>A deactivation always drops the cached token and order code.</item>
///   </list>
/// </summary>
public sealed class LicenseClient
{
    private readonly HttpClient _http;
    private readonly string _base;
    private readonly string _deviceId;
    private readonly IDeviceSigner? _signer;
    private readonly ILicenseStore _store;
    private readonly Func<DateTimeOffset> _now;
    private byte[]? _publicKey;

    /// <summary>
    /// <c>clock</c> defaults to the wall clock; <c>publicKey</c> is passed on to token
    /// verification (null leaves the default key in place).
    /// </summary>
    public LicenseClient(HttpClient http, string backendBase, string deviceId, IDeviceSigner? signer,
        ILicenseStore store, Func<DateTimeOffset>? clock = null, byte[]? publicKey = null)
    {
        _http = http;
        _base = backendBase.TrimEnd('/');
        _deviceId = deviceId;
        _signer = signer;
        _store = store;
        _publicKey = publicKey;
        _now = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The device id every request carries.
    /// </summary>
    public string DeviceId => _deviceId;

    /// <summary>
    /// Which signing mode the signer uses, or null when there is no signer.
    /// </summary>
    public string? SignerKind => _signer?.Kind;

    /// <summary>
    /// The cached token's payload. Re-verifies the cached token against the public key + deviceId
    /// on every call, so this returns null until <see cref="FetchAsync"/> has cached a valid token.
    /// </summary>
    public LicenseToken.Payload? Claims()
    {
        var token = _store.Token;
        return token is null ? null : LicenseToken.VerifyForDevice(token, _deviceId, _now(), _publicKey);
    }

    /// <summary>
    /// <c>true</c> iff the cached token verifies and says Premium.
    /// </summary>
    public bool IsPremium => Claims()?.Premium == true;

    /// <summary>
    /// The content keys unwrapped from the cached token for this device; empty when the token
    /// is missing, invalid or not Premium.
    /// </summary>
    public IReadOnlyDictionary<string, byte[]> ContentKeysForDevice()
    {
        var claims = Claims();
        if (claims is null || !claims.Premium) return new Dictionary<string, byte[]>();
        return ContentKeys.Unwrap(claims, _deviceId);
    }

    /// <summary>
    /// The cached order code, if any.
    /// </summary>
    public string? OrderCode => _store.OrderCode;

    /// <summary>
    /// <c>true</c> when the last /license fetch was answered with HTTP 401. Persisted in the store.
    /// </summary>
    public bool KeyMismatch => _store.KeyMismatch;

    /// <summary>
    /// Drops the cached token + order code (and with them everything <see cref="Claims"/> /
    /// <see cref="ContentKeysForDevice"/> read).
    /// </summary>
    public void ClearCache()
    {
        _store.Token = null;
        _store.OrderCode = null;
    }

    /// <summary>
    /// Signed POST /license. Returns the payload + caches the returned token when it verifies;
    /// null on a network failure, any non-200 answer or no usable token.
    /// </summary>
    public async Task<LicenseToken.Payload?> FetchAsync(CancellationToken ct = default)
    {
        HttpResponseMessage res;
        try
        {
            var body = new JsonObject { ["device_id"] = _deviceId };
            res = await _http.SendAsync(SignedPost("/license", body), ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
        using (res)
        {
            // Record the 401 state before the generic non-200 bail-out; every answer overwrites it.
            _store.KeyMismatch = res.StatusCode == HttpStatusCode.Unauthorized;
            if (res.StatusCode != HttpStatusCode.OK) return null;
            var result = (await ReadJson(res, ct));
            var token = Str(result, "license");
            if (token is null) return null;
            var claims = LicenseToken.VerifyForDevice(token, _deviceId, _now(), _publicKey);
            // Claims() re-verifies the stored token on each read, so caching an unverified token
            // would only make IsPremium false while hiding the previous good token.
            if (claims is null) return null; // unverified — leave the cache alone
            _store.Token = token;
            return claims;
        }
    }

    /// <summary>
    /// How close to expiry a cached token must be before <see cref="RefreshIfNeededAsync"/> fetches a new one.
    /// </summary>
    public static readonly TimeSpan RenewWithin = TimeSpan.FromDays(5);

    /// <summary>
    /// Pure decision behind the proactive refresh — <c>true</c> when a fetch is due: no
    /// <c>exp</c> at all, or <c>exp - now</c> ≤ <c>within</c>.
    /// </summary>
    public static bool ShouldRenew(long? exp, long now, long within)
    {
        if (exp is null) return true;
        // Equality counts as due, so a token exactly `within` seconds from expiry is renewed.
        return exp.Value - now <= within;
    }

    /// <summary>
    /// Fetches a fresh token when the cached one is missing or within <see cref="RenewWithin"/>
    /// of expiring. A failed fetch leaves the old token in place.
    /// </summary>
    public async Task RefreshIfNeededAsync(CancellationToken ct = default)
    {
        var claims = Claims();
        // With RenewWithin of 5 days the threshold is 432000 seconds; a token with exp 400000
        // seconds ahead is refetched, one 500000 seconds ahead is not. A missing or unverifiable
        // token yields a null exp and always triggers a fetch.
        if (ShouldRenew(claims?.Exp, _now().ToUnixTimeSeconds(), (long)RenewWithin.TotalSeconds))
            await FetchAsync(ct);
    }

    /// <summary>
    /// Activate this device against an order — signed POST /activate. On 200 the order code is
    /// cached and a /license fetch follows. Refusals map to distinct <see cref="ActivationError"/>
    /// values (404 / 403 / 409) so the UI can tell the user what went wrong.
    /// </summary>
    public async Task<LicenseToken.Payload> ActivateAsync(string orderCode, CancellationToken ct = default)
    {
        // Trimmed before both the request and the cache, so the stored order code matches what the
        // backend saw.
        orderCode = orderCode.Trim();
        HttpResponseMessage res;
        try
        {
            var body = new JsonObject { ["device_id"] = _deviceId, ["order_id"] = orderCode };
            res = await _http.SendAsync(SignedPost("/activate", body), ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw new ActivationException(ActivationError.BackendUnavailable);
        }
        using (res)
        {
            if (res.StatusCode == HttpStatusCode.NotFound)
                throw new ActivationException(ActivationError.OrderNotFound, (int)res.StatusCode);
            if (res.StatusCode == HttpStatusCode.Forbidden)
                throw new ActivationException(ActivationError.OrderInactive, (int)res.StatusCode);
            if (res.StatusCode == HttpStatusCode.Conflict)
                throw new ActivationException(ActivationError.CapReached, (int)res.StatusCode);
            if (res.StatusCode != HttpStatusCode.OK)
                throw new ActivationException(ActivationError.Http, (int)res.StatusCode);
        }
        // The order code is stored before the /license fetch, so it stays cached even when that
        // fetch fails and this method throws Unusable.
        _store.OrderCode = orderCode;
        // Activation succeeded on the backend at this point; Unusable means only that no verifying
        // token came back, and a later FetchAsync or RefreshIfNeededAsync can still pick it up.
        return await FetchAsync(ct) ?? throw new ActivationException(ActivationError.Unusable);
    }

    /// <summary>
    /// Release this device slot — signed POST /deactivate. ALWAYS drops the local cache
    /// regardless of outcome.
    /// </summary>
    public async Task<bool> DeactivateAsync(CancellationToken ct = default)
    {
        bool ok;
        try
        {
            using var res = await _http.SendAsync(SignedPost("/deactivate", new JsonObject { ["device_id"] = _deviceId }), ct);
            ok = res.StatusCode == HttpStatusCode.OK;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            ok = false;
        }
        finally
        {
            // Runs in finally so a network failure or cancellation still drops the token and order
            // code; the device then reads as not premium even if the backend never released the
            // slot.
            ClearCache();
        }
        return ok;
    }

    /// <summary>
    /// Refund flow — POST /cancel for the cached order code. Throws when there is no cached
    /// order or the backend doesn't answer 200.
    /// </summary>
    public async Task CancelAsync(string reason, string feedback, CancellationToken ct = default)
    {
        var order = OrderCode;
        if (string.IsNullOrEmpty(order)) throw new ActivationException(ActivationError.NoOrder);
        using var res = await _http.SendAsync(
            Post("/cancel", new JsonObject { ["order_id"] = order, ["reason"] = reason, ["feedback"] = feedback }), ct);
        if (res.StatusCode != HttpStatusCode.OK)
            throw new ActivationException(ActivationError.Http, (int)res.StatusCode);
    }

    /// <summary>
    /// A cheap shape check (one @, something before it and a dot after, at most 254 characters).
    /// </summary>
    public static bool IsPlausibleEmail(string s)
    {
        var trimmed = s.Trim();
        // The length limit is checked on the trimmed text, so surrounding whitespace does not
        // count toward the 254.
        return trimmed.Length <= 254 && Regex.IsMatch(trimmed, @"^[^\s@]+@[^\s@]+\.[^\s@]+$");
    }

    /// <summary>
    /// Starts a purchase — POST to the rail's checkout path. Platform is "windows"; lang is "pt"
    /// or "en". A coupon refusal comes back as ActivationError.Coupon with the backend's message.
    /// The returned checkout is persisted before it is returned.
    /// </summary>
    public async Task<Checkout> StartCheckoutAsync(Rail rail, string email, string lang, string? coupon = null, CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["plan"] = "lifetime", ["device_id"] = _deviceId, ["email"] = email.Trim(), ["platform"] = "windows",
        };
        // Any language other than "pt" is sent as "en".
        body["lang"] = lang == "pt" ? "pt" : "en";
        // An empty coupon string is left out of the body, the same as null.
        if (coupon is { Length: > 0 }) body["coupon"] = coupon;
        HttpResponseMessage res;
        try
        {
            res = await _http.SendAsync(Post(Rails.Path(rail), body), ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw new ActivationException(ActivationError.BackendUnavailable);
        }
        using (res)
        {
            if (res.StatusCode != HttpStatusCode.OK)
            {
                var result = (await ReadJson(res, ct));
                var error = Str(result, "error");
                // Only an error string containing "coupon" is surfaced as a coupon refusal with
                // the backend's message; any other failure, including an unparseable body, becomes
                // a plain Http error.
                if (error is not null && error.Contains("coupon", StringComparison.Ordinal))
                    throw new ActivationException(ActivationError.Coupon, (int)res.StatusCode, Str(result, "message"));
                throw new ActivationException(ActivationError.Http, (int)res.StatusCode);
            }
            var json = (await ReadJson(res, ct));
            var code = Str(json, "order_nsu");
            var url = Str(json, "url");
            // The checkout URL must be absolute https before it is persisted or handed back.
            if (code is null || url is null || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
                throw new ActivationException(ActivationError.Unusable);
            // Persist so a closed app can resume polling the order on the next launch.
            var checkout = new Checkout(code, url, "lifetime");
            // Overwrites any earlier pending checkout, so only the latest order is polled.
            _store.PendingCheckout = checkout;
            return checkout;
        }
    }

    /// <summary>
    /// Validates a coupon — POST /coupon, answering the code as the backend returns it plus the
    /// discount percentage, or the backend's refusal message.
    /// </summary>
    public async Task<CouponQuote> QuoteCouponAsync(string code, string email, string lang, CancellationToken ct = default)
    {
        var body = new JsonObject { ["code"] = code.Trim(), ["email"] = email.Trim(), ["lang"] = lang == "pt" ? "pt" : "en" };
        HttpResponseMessage res;
        try
        {
            res = await _http.SendAsync(Post("/coupon", body), ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw new ActivationException(ActivationError.BackendUnavailable);
        }
        using (res)
        {
            var json = (await ReadJson(res, ct));
            // A 200 without a non-empty code or an integer discount is treated as a refusal, not a
            // quote.
            if (res.StatusCode == HttpStatusCode.OK && Str(json, "code") is { Length: > 0 } code2 && json?["discount"] is JsonValue pct && pct.TryGetValue(out int p))
                return new CouponQuote(code2, p);
            throw new ActivationException(ActivationError.Coupon, (int)res.StatusCode, Str(json, "message"));
        }
    }

    /// <summary>
    /// Asks the backend (POST /checkout/status) whether <paramref name="orderCode"/> has been paid,
    /// mapping "paid" / "pending" / "inactive" onto <see cref="CheckoutStatus"/>.
    /// </summary>
    public async Task<CheckoutStatus> CheckoutStatusAsync(string orderCode, CancellationToken ct = default)
    {
        try
        {
            using var res = await _http.SendAsync(Post("/checkout/status", new JsonObject { ["order_nsu"] = orderCode }), ct);
            if (res.StatusCode != HttpStatusCode.OK) return CheckoutStatus.Unknown;
            var result = (await ReadJson(res, ct));
            return Str(result, "status") switch
            {
                "paid" => CheckoutStatus.Paid,
                "pending" => CheckoutStatus.Pending,
                "inactive" => CheckoutStatus.Inactive,
                _ => CheckoutStatus.Unknown,
            };
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return CheckoutStatus.Unknown;
        }
    }

    /// <summary>
    /// The persisted in-flight checkout, if any — null once completed (PollCheckoutAsync clears it
    /// on success) or after <see cref="AbandonCheckout"/>.
    /// </summary>
    public Checkout? PendingCheckout => _store.PendingCheckout;

    /// <summary>
    /// Drops the persisted checkout without a payment check or an activate call.
    /// </summary>
    public void AbandonCheckout() => _store.PendingCheckout = null;

    /// <summary>
    /// How long <see cref="PollCheckoutAsync"/> keeps polling.
    /// </summary>
    public static readonly TimeSpan CheckoutPatience = TimeSpan.FromMinutes(20);

    /// <summary>
    /// Polls the persisted checkout for up to <see cref="CheckoutPatience"/> at 3s intervals.
    /// A paid order triggers ActivateAsync. An Inactive answer clears the persisted checkout and
    /// returns false. Otherwise returns true iff the device is premium.
    /// </summary>
    public async Task<bool> PollCheckoutAsync(Func<TimeSpan, CancellationToken, Task>? delay = null, CancellationToken ct = default)
    {
        delay ??= Task.Delay;
        var deadline = _now() + CheckoutPatience;
        while (!ct.IsCancellationRequested && _now() < deadline)
        {
            // Checked on every pass because another caller may abandon or complete the checkout
            // while this loop waits between polls.
            if (PendingCheckout is not { } c) return IsPremium;
            switch (await CheckoutStatusAsync(c.OrderCode, ct))
            {
                case CheckoutStatus.Paid:
                    // A refused or failed activation is swallowed and the order is polled again
                    // after the delay, so a transient backend error does not end the wait.
                    try { await ActivateAsync(c.OrderCode, ct); }
                    catch (ActivationException) { /* fall back to the next poll */ }
                    // The pending checkout is cleared only once a verifying Premium token is
                    // cached; a Paid status alone is not enough.
                    if (IsPremium) { _store.PendingCheckout = null; return true; }
                    break;
                case CheckoutStatus.Inactive:
                    _store.PendingCheckout = null; // authoritatively closed — don't get stuck forever "Waiting"
                    return false;
                default:
                    break;
            }
            // 3s between polls.
            try { await delay(TimeSpan.FromSeconds(3), ct); }
            catch (TaskCanceledException) { break; }
        }
        // Reached on deadline or cancellation; the pending checkout is left in place so a later
        // launch can resume polling.
        return IsPremium;
    }

    /// <summary>Minimum time between two presence pings.</summary>
    public static readonly TimeSpan PingInterval = TimeSpan.FromHours(20);

    /// <summary>
    /// Pure decision for the ping tick — kept off the clock so it tests without one. true if
    /// <paramref name="last"/> is null (never pinged) or ≥ PingInterval behind
    /// <paramref name="now"/>.
    /// </summary>
    public static bool PingDue(DateTimeOffset? last, DateTimeOffset now) =>
        last is null || now - last.Value >= PingInterval;

    /// <summary>
    /// Reports presence via signed POST /ping when <see cref="PingDue"/> says so. Sends no file
    /// content. Swallows network failures — a lost ping just means it retries later.
    /// </summary>
    public async Task<bool> PingIfDueAsync(string appVersion, string osVersion, CancellationToken ct = default)
    {
        // With PingInterval of 20 hours, a last ping 19h59m ago is skipped and one exactly 20h ago
        // is due.
        if (!PingDue(_store.LastPing, _now())) return false;
        try
        {
            using var res = await _http.SendAsync(SignedPost("/ping", new JsonObject
            {
                ["device_id"] = _deviceId, ["app_version"] = appVersion, ["os_version"] = osVersion,
            }), ct);
            if (res.StatusCode != HttpStatusCode.OK) return false;
            // Stamped only after a 200, so a rejected ping is retried on the next tick rather than
            // waiting another PingInterval.
            _store.LastPing = _now();
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return false; // offline — don't stamp, retry later
        }
    }

    /// <summary>
    /// Signed POST /logs with the given diagnostic files. An empty file map is refused without a
    /// request. Never throws on a network error — reports <see cref="LogSendError.Offline"/>.
    /// </summary>
    public async Task<LogSendResult> SendLogsAsync(
        IReadOnlyDictionary<string, string> files, string appVersion, string osVersion,
        CancellationToken ct = default)
    {
        if (files.Count == 0) return new LogSendResult(null, LogSendError.NoLogs, 0);
        var filesObj = new JsonObject();
        // Each file name becomes a JSON key; duplicate names cannot occur because the input is a
        // dictionary.
        foreach (var (name, content) in files) filesObj[name] = content;
        try
        {
            using var res = await _http.SendAsync(SignedPost("/logs", new JsonObject
            {
                ["device_id"] = _deviceId, ["app_version"] = appVersion, ["os_version"] = osVersion,
                ["files"] = filesObj,
            }), ct);
            // Too many requests is reported without a status so the UI can tell it apart from
            // other HTTP failures.
            if (res is { StatusCode: HttpStatusCode.TooManyRequests })
                return new LogSendResult(null, LogSendError.TooMany, 0);
            if (res is not { StatusCode: HttpStatusCode.OK })
                return new LogSendResult(null, LogSendError.Http, (int)res.StatusCode);
            var result = (await ReadJson(res, ct));
            var refId = Str(result, "ref");
            // A 200 whose body has no ref string is reported as an Http failure with status 200.
            return refId is null ? new LogSendResult(null, LogSendError.Http, 200) : new LogSendResult(refId, null, 0);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return new LogSendResult(null, LogSendError.Offline, 0);
        }
    }

    /// <summary>
    /// Builds a signed POST for a backend path — the body and the x-cyvevio-signature header come
    /// from DeviceRequest.Build; the header is left out when Build returns none.
    /// </summary>
    public HttpRequestMessage SignedPost(string path, JsonObject fields)
    {
        // The signing time comes from the injected clock, so a test clock also controls request
        // timestamps.
        var (bodyBytes, signatureHeader) = DeviceRequest.Build(fields, _signer, _now(), false);
        var req = new HttpRequestMessage(HttpMethod.Post, _base + path)
        {
            Content = new ByteArrayContent(bodyBytes),
        };
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        // TryAddWithoutValidation keeps the header value exactly as Build produced it.
        if (signatureHeader is not null) req.Headers.TryAddWithoutValidation("x-cyvevio-signature", signatureHeader);
        return req;
    }

    private HttpRequestMessage Post(string path, JsonObject fields)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, _base + path);
        req.Content = new StringContent(fields.ToJsonString());
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        return req;
    }

    /// <summary>
    /// Returns null for a missing key, a non-object body or a non-string value, which callers treat
    /// as an unusable answer.
    /// </summary>
    private static string? Str(JsonNode? obj, string key) =>
        obj is JsonObject o && o[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    private static async Task<JsonNode?> ReadJson(HttpResponseMessage res, CancellationToken ct)
    {
        try
        {
            // An empty or malformed body throws JsonException and is returned as null, so callers
            // see the same result as a missing field.
            return JsonNode.Parse(await res.Content.ReadAsStringAsync(ct));
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
