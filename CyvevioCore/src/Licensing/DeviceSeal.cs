using System.Security.Cryptography;
using System.Text;

namespace Cyvevio.Core.Licensing;

/// <summary>
/// Sealed storage that is non-portable across machines: AES-256-GCM keyed with HKDF(machine id, salt). Format: nonce(12) || ct || tag(16).
/// </summary>
public static class DeviceSeal
{
    /// <summary>
    /// Changing either salt changes every derived key, so data sealed earlier will no longer open.
    /// </summary>
    public const string SealSalt      = "cyvevio.seal.v1";
    public const string ContentKeySalt = "cyvevio.ck.v1";
    private const int   NonceSize     = 12;
    private const int   TagSize       = 16;

    /// <summary>HKDF over the machine id: one key per salt.</summary>
    public static byte[] Key(string salt, string deviceId) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256,
            Encoding.UTF8.GetBytes(deviceId), outputLength: 32,
            salt: Encoding.UTF8.GetBytes(salt));

    /// <summary>Seals with the base key (= HKDF(deviceId, "cyvevio.seal.v1"), no extra info).</summary>
    public static byte[] Seal(ReadOnlySpan<byte> data, string deviceId) =>
        SealWith(Key(SealSalt, deviceId), data);

    /// <summary>Opens with the base key and returns null when the machine/data do not match (no exception leaks).</summary>
    public static byte[]? Open(ReadOnlySpan<byte> sealedBox, string deviceId) =>
        OpenWith(Key(SealSalt, deviceId), sealedBox);

    /// <summary>AES-GCM seal with an arbitrary key.</summary>
    public static byte[] SealWith(byte[] key, ReadOnlySpan<byte> data)
    {
        var sealed_ = new byte[NonceSize + data.Length + TagSize];
        var nonce = sealed_.AsSpan(0, NonceSize);
        // A fresh random nonce per call keeps a GCM nonce from repeating under the same key, so
        // sealing the same data twice gives different boxes.
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagSize);
        // The ciphertext is written straight after the nonce and the tag at the end, giving
        // nonce(12) || ct || tag(16); 5 bytes of data make a 33-byte box.
        aes.Encrypt(nonce, data, sealed_.AsSpan(NonceSize, data.Length), sealed_.AsSpan(NonceSize + data.Length, TagSize));
        return sealed_;
    }

    /// <summary>AES-GCM open with an arbitrary key; null on failure/short input.</summary>
    public static byte[]? OpenWith(byte[] key, ReadOnlySpan<byte> combined)
    {
        // Anything shorter than nonce plus tag cannot be a sealed box, so it is rejected before
        // the slices below would go out of range.
        if (combined.Length < NonceSize + TagSize) return null;
        var ct  = new byte[combined.Length - NonceSize - TagSize];
        var out_ = new byte[ct.Length];
        try
        {
            using var aes = new AesGcm(key, TagSize);
            // The tag is taken from the last 16 bytes, so trailing bytes cannot be appended
            // without failing authentication.
            aes.Decrypt(combined.Slice(0, NonceSize), combined.Slice(NonceSize, ct.Length),
                        combined.Slice(combined.Length - TagSize), out_);
            return out_;
        }
        catch (AuthenticationTagMismatchException) { return null; }
        catch (CryptographicException) { return null; }
    }
}
