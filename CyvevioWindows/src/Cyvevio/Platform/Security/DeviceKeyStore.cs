using System.Security.Cryptography;
using Cyvevio.Core.Licensing;

namespace Cyvevio.Platform.Security;

// The production IDeviceSigner. WHY a TPM-resident key: the token is per-install, so an extracted row must be
// useless on any other machine while the signing capability never leaves the hardware. The key's export policy
// is None, so its private part never exists in this process's memory — only a signing CALL to the provider does.
//
// Three tiers:
//   tpm       Microsoft Platform Crypto Provider — key material sealed by the TPM.
//   software  a P-256 key written to disk; DPAPI wraps the PKCS#8 so the at-rest file is unreadable off this
//             account.
//   none      nothing could be created or opened; requests go out unsigned.
public sealed class DeviceKeyStore : IDeviceSigner
{
    public const string KeyName = "CyvevioEngine.DeviceKey.v1";
    private static readonly CngProvider Tpm = new("Microsoft Platform Crypto Provider");
    private static readonly byte[] Entropy = "cyvevio.devicekey.v1"u8.ToArray();

    private readonly ECDsa _key;
    public string Kind { get; }
    /// <summary>The X9.63 uncompressed P-256 point — the exact form the canonical payload carries in the header.</summary>
    public byte[] PublicKeyX963 { get; }

    private DeviceKeyStore(ECDsa key, string kind)
    {
        _key = key;
        Kind = kind;
        var q = key.ExportParameters(false).Q;
        // X9.63 uncompressed form is 0x04 followed by X and Y. For P-256 that is 1 + 32 + 32 = 65
        // bytes.
        PublicKeyX963 = [0x04, .. q.X!, .. q.Y!];
    }

    /// <summary>
    /// P1363 format gives a fixed 64 bytes, r then s, rather than DER.
    /// </summary>
    public byte[] Sign(byte[] data) =>
        _key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    public void Dispose() => _key.Dispose();

    /// <summary>
    /// Returns null only when neither a TPM key nor a software key could be opened or created.
    /// </summary>
    public static DeviceKeyStore? Load(string dataFolder, Action<string> log)
    {
        var swPath = Path.Combine(dataFolder, "device-key.bin");

        try
        {
            // An existing TPM key is reopened by name, so the same key survives relaunches.
            if (CngKey.Exists(KeyName, Tpm))
                return new DeviceKeyStore(new ECDsaCng(CngKey.Open(KeyName, Tpm)), "tpm");
        }
        catch (CryptographicException e)
        {
            log($"device key: TPM open failed: {e.Message}");
        }
        if (File.Exists(swPath))
        {
            try
            {
                // An unreadable software key falls through to key creation below, and the new file
                // replaces the old one.
                return Software(File.ReadAllBytes(swPath));
            }
            catch (CryptographicException e)
            {
                log($"device key: software key unreadable ({e.Message}); making a new one");
            }
        }

        try
        {
            // ExportPolicy None keeps the private key inside the TPM. Signing is the only
            // permitted use.
            var k = CngKey.Create(CngAlgorithm.ECDsaP256, KeyName, new CngKeyCreationParameters
            {
                Provider = Tpm,
                ExportPolicy = CngExportPolicies.None,
                KeyUsage = CngKeyUsages.Signing,
                KeyCreationOptions = CngKeyCreationOptions.None,
            });
            log("device key: created in the TPM");
            return new DeviceKeyStore(new ECDsaCng(k), "tpm");
        }
        catch (CryptographicException e)
        {
            log($"device key: no TPM key ({e.Message}); using a DPAPI-protected software key");
        }

        try
        {
            using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var pkcs8 = ec.ExportPkcs8PrivateKey();
            Directory.CreateDirectory(dataFolder);
            // The file is written to a temporary name and then moved, so an interrupted write
            // never leaves a partial device-key.bin.
            var tmp = swPath + ".tmp";
            File.WriteAllBytes(tmp, ProtectedData.Protect(pkcs8, Entropy, DataProtectionScope.CurrentUser));
            File.Move(tmp, swPath, overwrite: true);
            CryptographicOperations.ZeroMemory(pkcs8);
            // Reloads from disk, so a freshly created key goes through the same unwrap path as a
            // later launch.
            return Software(File.ReadAllBytes(swPath));
        }
        catch (Exception e) when (e is CryptographicException or IOException or UnauthorizedAccessException)
        {
            log($"device key: none ({e.Message}); requests go out unsigned");
            return null;
        }
    }

    private static DeviceKeyStore Software(byte[] protectedBytes)
    {
        var pkcs8 = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
        try
        {
            var ec = ECDsa.Create();
            ec.ImportPkcs8PrivateKey(pkcs8, out _);
            return new DeviceKeyStore(ec, "software");
        }
        finally { CryptographicOperations.ZeroMemory(pkcs8); }
    }
}
