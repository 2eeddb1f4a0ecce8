using System.Collections.Generic;

namespace Cyvevio.Core.Licensing;

/// <summary>
/// Deciphers the wrapped content keys that the signed token carries, bound to this machine. Unwraps with the key derived with salt "cyvevio.ck.v1".
/// </summary>
public static class ContentKeys
{
    /// <summary>Unwraps the K_content bundle (partKey → 32-byte AES key).</summary>
    /// <param name="deviceId">The machine's deterministic id.</param>
    public static IReadOnlyDictionary<string, byte[]> Unwrap(LicenseToken.Payload payload, string deviceId)
    {
        // One key serves every entry, derived from the content-key salt so it differs from the
        // sealing key for the same machine.
        var key = DeviceSeal.Key(DeviceSeal.ContentKeySalt, deviceId);
        var map = new Dictionary<string, byte[]>();
        foreach (var (partKey, wrappedB64) in payload.WrappedContentKeys)
        {
            var wrapped = Base64Url.Decode(wrappedB64);
            // Entries that fail to decode, fail to open or are not 32 bytes are skipped silently,
            // so the map may be partial or empty.
            if (wrapped is null) continue;
            var ck = DeviceSeal.OpenWith(key, wrapped);
            if (ck is not null && ck.Length == 32) map[partKey] = ck;
        }
        return map;
    }
}
