using Cyvevio.Core.Licensing;

namespace Cyvevio.Core.Package;

/// <summary>
/// A catalog download bound to this device: the files under <c>content/</c> are packed into one
/// archive, sealed with <see cref="DeviceSeal"/> into <c>content.sealed</c>, and the plain copies
/// removed. <c>manifest.json</c> stays readable so the library can list the wallpaper; the
/// content is only ever decrypted into memory.
/// </summary>
public static class SealedContent
{
    /// <summary>The sealed payload's file name in the package folder.</summary>
    public const string FileName = "content.sealed";

    public static bool IsSealed(string folder) => File.Exists(Path.Combine(folder, FileName));

    /// <summary>Whether the sealed payload opens with <paramref name="deviceId"/>.</summary>
    public static bool Opens(string folder, string deviceId) =>
        DeviceSeal.Open(File.ReadAllBytes(Path.Combine(folder, FileName)), deviceId) is not null;

    /// <summary>
    /// The manifest and the decrypted files, keyed by their path in the package
    /// (<c>content/…</c>) like the entries of an archive.
    /// </summary>
    /// <exception cref="PackageException"><see cref="PackageErrorCode.SealedElsewhere"/> when the
    /// payload was sealed on another device (or altered); <see cref="PackageErrorCode.ChecksumMismatch"/>
    /// when it doesn't hash to the manifest's checksum.</exception>
    public static (Manifest Manifest, IReadOnlyDictionary<string, byte[]> Files) Load(string folder, string deviceId)
    {
        var manifest = Manifest.Parse(File.ReadAllBytes(Path.Combine(folder, "manifest.json")));
        manifest.Validate();
        var archive = DeviceSeal.Open(File.ReadAllBytes(Path.Combine(folder, FileName)), deviceId)
            ?? throw new PackageException(PackageErrorCode.SealedElsewhere, Path.GetFileName(folder));
        var files = ZipArchive.Extract(archive);
        if (manifest.Checksum is { } declared && declared != Checksum.OfArchive(files))
            throw PackageException.ChecksumMismatch();
        return (manifest, files);
    }

    /// <summary>
    /// Seals the folder's content to <paramref name="deviceId"/> in place. The sealed file is
    /// written before the plain content is deleted, so a failure leaves the package as it was.
    /// </summary>
    /// <exception cref="PackageException"><see cref="PackageErrorCode.ChecksumMismatch"/> when the
    /// content isn't what <paramref name="manifest"/> declares.</exception>
    public static void SealInPlace(string folder, Manifest manifest, string deviceId)
    {
        var content = Path.Combine(folder, "content");
        var files = DirectoryWalk.RegularFiles(content)
            .ToDictionary(kv => "content/" + kv.Key, kv => File.ReadAllBytes(kv.Value), StringComparer.Ordinal);
        if (manifest.Checksum is { } declared && declared != Checksum.OfArchive(files))
            throw PackageException.ChecksumMismatch();
        File.WriteAllBytes(Path.Combine(folder, FileName), DeviceSeal.Seal(ZipArchive.Archive(files), deviceId));
        Directory.Delete(content, true);
    }
}
