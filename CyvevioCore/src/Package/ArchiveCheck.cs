using System.Security.Cryptography;

namespace Cyvevio.Core.Package;

/// <summary>
/// Verifies a package archive: its manifest, its declared checksum and its entry file.
/// </summary>
public static class ArchiveCheck
{
    /// <param name="ComputedChecksum">The checksum computed over the archive's files.</param>
    public sealed record Result(Manifest Manifest, string ComputedChecksum, IReadOnlyDictionary<string, byte[]> Files);

    /// <summary>Reads the archive fully in memory.</summary>
    public static Result Verify(byte[] zip)
    {
        // Extraction applies the entry-count and per-entry size limits, so an oversized archive
        // fails here before the manifest is parsed.
        var files = ZipArchive.Extract(zip);
        if (!files.TryGetValue("manifest.json", out var manifestBytes))
        {
            throw PackageException.MissingManifest();
        }

        var manifest = Manifest.Parse(manifestBytes);
        manifest.Validate();

        var computed = Checksum.OfArchive(files);
        // A manifest without a checksum skips the comparison; the computed value is still returned
        // for the caller.
        if (manifest.Checksum is { } declared && declared != computed)
        {
            throw PackageException.ChecksumMismatch();
        }

        // Keys are matched ordinally, so the entry path must match the archive path exactly,
        // including case.
        if (!files.ContainsKey(manifest.Entry))
        {
            throw PackageException.MissingEntry(manifest.Entry);
        }

        // The entry must fit the wallpaper type the manifest declares.
        WallpaperPackage.RequireEntryFitsType(manifest);

        return new Result(manifest, computed, files);
    }
}
