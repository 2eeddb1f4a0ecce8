/*
 * Tests sealing downloaded content to a device id. SealedContent replaces a loaded package's
 * content folder with one sealed file that only the same device id opens. DeviceSeal is the box
 * primitive, keyed by a salt and a device id. The last test passes a token from TokenIssuer
 * through LicenseClient, given the issuer's public key, which unwraps the content keys in the
 * token's cks map that were sealed for this device.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Cyvevio.Core.Licensing;
using Cyvevio.Core.Package;

namespace Cyvevio.Core.Tests;

/// <summary>Sealing: catalog downloads bound to this device, and the content keys a licence carries.</summary>
public class SealingTests
{
    const string Here = "win:4C4C4544-0042-3510-8052-B4C04F564433";
    const string Elsewhere = "win:6F1B2C3D-4E5F-4A6B-8C7D-9E0F1A2B3C4D";

    static readonly Dictionary<string, byte[]> Content = new()
    {
        ["index.html"] = Encoding.UTF8.GetBytes("<html>rain</html>"),
        ["img/drop.png"] = [137, 80, 78, 71, 0, 255],
    };

    static WallpaperPackage Staged(TempDir dir, string? checksum = null)
    {
        foreach (var (name, data) in Content) dir.Write("content/" + name, data);
        // The manifest's checksum defaults to the real one, so Load succeeds.
        dir.Write("manifest.json", PackageValidationTests.ManifestJson(checksum: checksum ?? Checksum.Of(Content)).ToJsonString());
        return WallpaperPackage.Load(dir.Path);
    }

    [Fact]
    public void ADownloadSealedHereOpensOnlyHere()
    {
        // Library.InstallFromCatalog seals the staged folder; Library.Load opens it into memory.
        using var dir = new TempDir();
        var package = Staged(dir);

        // Sealing takes the already loaded manifest and this device's id.
        SealedContent.SealInPlace(dir.Path, package.Manifest, Here);

        // After sealing, the readable content folder is gone.
        Assert.False(Directory.Exists(Path.Combine(dir.Path, "content")));
        Assert.True(SealedContent.IsSealed(dir.Path));
        Assert.True(SealedContent.Opens(dir.Path, Here));
        Assert.False(SealedContent.Opens(dir.Path, Elsewhere));
        var (manifest, files) = SealedContent.Load(dir.Path, Here);
        Assert.Equal(package.Manifest, manifest);
        // Load returns files keyed with the content/ prefix, as the folder held them.
        Assert.Equal(Content.ToDictionary(kv => "content/" + kv.Key, kv => kv.Value), files);

        Assert.Equal(PackageErrorCode.SealedElsewhere, Assert.Throws<PackageException>(() => SealedContent.Load(dir.Path, Elsewhere)).Code);
        var sealedPath = Path.Combine(dir.Path, SealedContent.FileName);
        var altered = File.ReadAllBytes(sealedPath);
        // Flipping one bit of the sealed file is reported as SealedElsewhere, the same code as a
        // wrong device.
        altered[20] ^= 1;
        File.WriteAllBytes(sealedPath, altered);
        Assert.Equal(PackageErrorCode.SealedElsewhere, Assert.Throws<PackageException>(() => SealedContent.Load(dir.Path, Here)).Code);
    }

    [Fact]
    public void ContentThatIsNotWhatTheManifestSaysIsNotSealed()
    {
        using var dir = new TempDir();
        var package = Staged(dir);
        // Content changes after Load, so it no longer matches the manifest's checksum.
        dir.Write("content/index.html", "<html>swapped</html>");

        Assert.Equal(PackageErrorCode.ChecksumMismatch,
            Assert.Throws<PackageException>(() => SealedContent.SealInPlace(dir.Path, package.Manifest, Here)).Code);
        // A failed seal leaves the folder unsealed with its content in place.
        Assert.False(SealedContent.IsSealed(dir.Path));
        Assert.True(File.Exists(Path.Combine(dir.Path, "content", "index.html")));
    }

    [Fact]
    public void SealedBoxesAreFreshEachTimeAndRejectAnythingElse()
    {
        byte[] data = [1, 2, 3, 4, 5];
        var a = DeviceSeal.Seal(data, Here);
        var b = DeviceSeal.Seal(data, Here);

        // The box holds 12 bytes before and 16 after the 5 data bytes, 33 in all.
        Assert.Equal(12 + 5 + 16, a.Length);
        // Two seals of the same data differ, yet each opens on its own device.
        Assert.NotEqual(a, b);
        Assert.Equal(data, DeviceSeal.Open(b, Here));
        Assert.Null(DeviceSeal.Open(a, Elsewhere));
        // One byte appended, or one dropped (27 kept of 33), makes Open return null.
        Assert.Null(DeviceSeal.Open([.. a, 0], Here));
        Assert.Null(DeviceSeal.Open(a[..27], Here));
        // The content-key salt gives another key for the same device.
        Assert.Null(DeviceSeal.OpenWith(DeviceSeal.Key(DeviceSeal.ContentKeySalt, Here), a));
    }

    [Fact]
    public void ALicenceUnwrapsTheContentKeysWrappedForThisDevice()
    {
        using var issuer = new TokenIssuer();
        var k1 = RandomNumberGenerator.GetBytes(32);
        // Seals a key for Here under the given salt and encodes it as base64url, the form the
        // token carries.
        string Wrap(string salt, byte[] key) => Base64Url.Encode(DeviceSeal.SealWith(DeviceSeal.Key(salt, Here), key));
        // Only part1 comes back: short is a 16-byte key, sealKey is wrapped under the other salt,
        // and junk is not valid base64url.
        var cks = new JsonObject
        {
            ["part1"] = Wrap(DeviceSeal.ContentKeySalt, k1),
            ["short"] = Wrap(DeviceSeal.ContentKeySalt, new byte[16]),
            ["sealKey"] = Wrap(DeviceSeal.SealSalt, k1),
            ["junk"] = "!!",
        };
        var now = DateTimeOffset.Parse("2025-03-01T12:00:00Z");
        // DeepClone is needed because a JsonNode may have only one parent, and cks goes into a
        // token twice.
        string Token(bool premium) => issuer.Issue(new JsonObject
        {
            ["device_id"] = Here, ["exp"] = now.AddDays(30).ToUnixTimeSeconds(), ["premium"] = premium, ["cks"] = cks.DeepClone(),
        }.ToJsonString());
        var store = new MemoryLicenseStore { Token = Token(true) };
        // The clock is fixed at now, so the 30-day expiry has not passed.
        var client = new LicenseClient(new HttpClient(), "https://license.test", Here, null, store, () => now, issuer.PublicKey);

        var keys = client.ContentKeysForDevice();

        Assert.Equal(["part1"], keys.Keys);
        Assert.Equal(k1, keys["part1"]);
        store.Token = Token(false);
        // A non-premium token yields no content keys.
        Assert.Empty(client.ContentKeysForDevice());
    }
}
