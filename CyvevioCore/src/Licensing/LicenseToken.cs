/*
 * Checks offline licence tokens. Verify splits the token at the first dot, checks a 64-byte
 * Ed25519 signature over the encoded payload text, then decodes and parses the JSON and rejects it
 * once expired. VerifyForDevice adds a device id match on top of Verify. Parse requires device_id
 * and exp and lets every other field be absent or mistyped.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;
using NSec.Cryptography;

namespace Cyvevio.Core.Licensing;

/// Offline-licence token, verified locally against the embedded public key.
///  Format: base64url(<payloadJSON>) "." base64url(<64-byte Ed25519 raw signature over the PayloadB64 *text*>).
public static class LicenseToken
{
    /// Production license public key.
    public const string ProductionPublicKeyB64 = "WRdb+9fB4Ge4pdeIus+07RppuXBTP0lzzgx8gDhg750=";

    /// <summary>Verified, decoded token. device_id pinning enforced by <see cref="VerifyForDevice"/>.
    /// Forward-compatible: unknown JSON fields are ignored.</summary>
    public sealed record Payload(
        string DeviceId,
        bool Premium,
        long Exp,
        long Iat,
        string? Plan,
        string? Source,
        long? PlanEnds,
        string? Platform,
        IReadOnlyDictionary<string, string>? WrappedContentKeys)
    {
        public bool IsLifetime => Plan == "lifetime";
        /// <summary>
        /// A trial source alone is enough, so IsTrial and IsSubscription can both be true, e.g.
        /// Source "trial" with Plan "monthly".
        /// </summary>
        public bool IsTrial => Source == "trial" || Plan == "trial";
        public bool IsSubscription => Plan is "monthly" or "annual";
    }

    /// <summary>Full verify: signature + <b>device_id pinning</b> + expiry. A valid token for another device is REJECTED.</summary>
    public static Payload? VerifyForDevice(string token, string deviceId, DateTimeOffset now, byte[]? publicKey = null)
    {
        // The comparison is ordinal and case-sensitive; a token issued for another device yields
        // null even when its signature is valid.
        var p = Verify(token, now, publicKey);
        return p != null && p.DeviceId == deviceId ? p : null;
    }

    /// <summary>Verify signature + expiry only. Null on a failed check.</summary>
    public static Payload? Verify(string token, DateTimeOffset now, byte[]? publicKey = null)
    {
        var sep = token.IndexOf('.');
        // Rejects a missing dot, an empty payload (dot first) or an empty signature (dot last);
        // e.g. ".abc" gives sep 0.
        if (sep <= 0 || sep == token.Length - 1) return null;

        var payloadB64 = token[..sep];
        var sig = Base64Url.Decode(token[(sep + 1)..]);
        if (sig is null || sig.Length != 64) return null; // Ed25519 raw signature

        // A caller-supplied key replaces the production one; a key that fails to import gives null
        // rather than an exception.
        var key = publicKey ?? Convert.FromBase64String(ProductionPublicKeyB64);
        if (!PublicKey.TryImport(SignatureAlgorithm.Ed25519, key, KeyBlobFormat.RawPublicKey, out var pk) || pk == null)
            return null;
        // The signed message is the payload *text* (as transmitted), not re-serialized JSON.
        if (!SignatureAlgorithm.Ed25519.Verify(pk, Encoding.UTF8.GetBytes(payloadB64), sig))
            return null;

        var json = Base64Url.Decode(payloadB64);
        if (json is null) return null;
        var payload = Parse(json);
        if (payload is null) return null;
        // Expiry is exclusive: a token whose exp equals the current Unix second is already
        // rejected.
        if (payload.Exp <= now.ToUnixTimeSeconds()) return null; // expired
        return payload;
    }

    private static Payload? Parse(byte[] json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (!root.TryGetProperty("device_id", out var did) || did.ValueKind != JsonValueKind.String) return null;
            // exp must be a JSON number that fits a 64-bit integer; a fractional or out-of-range
            // value fails the token.
            if (!root.TryGetProperty("exp", out var expE) || expE.ValueKind != JsonValueKind.Number || !expE.TryGetInt64(out var exp)) return null;

            // Only string-valued entries of cks are kept; a missing or non-object cks gives an
            // empty, non-null map.
            Dictionary<string, string> wck = new();
            if (root.TryGetProperty("cks", out var cksE) && cksE.ValueKind == JsonValueKind.Object)
                foreach (var p in cksE.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.String) wck[p.Name] = p.Value.GetString()!;

            // Premium is true only for a JSON true literal; a missing iat becomes 0.
            return new Payload(
                DeviceId: did.GetString()!,
                Premium: root.TryGetProperty("premium", out var pr) && pr.ValueKind == JsonValueKind.True,
                Exp: exp,
                Iat: Long(root, "iat") ?? 0,
                Plan: Str(root, "plan"),
                Source: Str(root, "source"),
                PlanEnds: Long(root, "plan_ends"),
                Platform: Str(root, "platform"),
                WrappedContentKeys: wck);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Both helpers return null when the property is absent or has another JSON kind, so a wrong
    /// type reads as missing.
    /// </summary>
    private static string? Str(JsonElement r, string name)
        => r.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    private static long? Long(JsonElement r, string name)
        => r.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var v) ? v : null;
}
