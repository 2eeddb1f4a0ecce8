namespace Cyvevio.Core.Package;

/// <summary>
/// A wallpaper package unpacked into a folder: <c>manifest.json</c> at its root and the payload
/// under <c>content/</c>. Loading checks the folder the way <see cref="ArchiveCheck.Verify"/>
/// checks an archive.
/// </summary>
public sealed class WallpaperPackage
{
    /// <summary>The package folder, as a full path.</summary>
    public string Folder { get; }

    public Manifest Manifest { get; }

    private WallpaperPackage(string folder, Manifest manifest)
    {
        Folder = folder;
        Manifest = manifest;
    }

    /// <summary>
    /// Parses and validates the manifest, refuses what this build can't play, compares the
    /// declared checksum with the content's, and requires the entry to exist and suit the type.
    /// </summary>
    /// <exception cref="PackageException">Any of those checks failing.</exception>
    public static WallpaperPackage Load(string folder)
    {
        var root = Path.GetFullPath(folder);
        var manifestPath = Path.Combine(root, "manifest.json");
        if (!File.Exists(manifestPath)) throw PackageException.MissingManifest();

        var manifest = Manifest.Parse(File.ReadAllBytes(manifestPath));
        manifest.Validate();
        RequireSupportedOnWindows(manifest);

        // As with archives, a manifest without a checksum skips the comparison.
        if (manifest.Checksum is { } declared && declared != Checksum.OfDirectory(root))
            throw PackageException.ChecksumMismatch();

        var package = new WallpaperPackage(root, manifest);
        var entry = package.ResolveInside(manifest.Entry) ?? throw PackageException.UnsafePath(manifest.Entry);
        if (!File.Exists(entry)) throw PackageException.MissingEntry(manifest.Entry);
        RequireEntryFitsType(manifest);
        return package;
    }

    /// <summary>
    /// The full path of <paramref name="rel"/> ("/"-separated, relative to the package folder),
    /// or null when the path is unsafe or would leave the folder. The file may not exist.
    /// </summary>
    public string? ResolveInside(string rel)
    {
        if (!PathSafety.IsSafe(rel)) return null;
        var full = Path.GetFullPath(Path.Combine(Folder, rel));
        return full.StartsWith(Folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
    }

    /// <summary>Metal scenes are made for the Mac; every other known type plays here.</summary>
    /// <exception cref="PackageException"><see cref="PackageErrorCode.MadeForMac"/> or
    /// <see cref="PackageErrorCode.UnsupportedType"/>.</exception>
    public static void RequireSupportedOnWindows(Manifest manifest)
    {
        switch (manifest.Type)
        {
            case WallpaperType.Metal:
                throw PackageException.MadeForMac();
            case WallpaperType.Video or WallpaperType.Web or WallpaperType.Hlsl or WallpaperType.Image:
                return;
            default:
                throw new PackageException(PackageErrorCode.UnsupportedType, manifest.Type.ToString());
        }
    }

    /// <summary>
    /// The entry's extension must suit the type: a video is mp4/mov/m4v, a shader .hlsl, a web
    /// page .html/.htm, an image one of <see cref="WallpaperTypes.ImageExtensions"/>. Metal
    /// entries aren't checked (they are refused on Windows anyway).
    /// </summary>
    /// <exception cref="PackageException"><see cref="PackageErrorCode.ManifestBadFormat"/> naming "entry".</exception>
    public static void RequireEntryFitsType(Manifest manifest)
    {
        var ext = Path.GetExtension(manifest.Entry).TrimStart('.').ToLowerInvariant();
        var fits = manifest.Type switch
        {
            WallpaperType.Video => ext is "mp4" or "mov" or "m4v",
            WallpaperType.Hlsl => ext == "hlsl",
            WallpaperType.Web => ext is "html" or "htm",
            WallpaperType.Image => WallpaperTypes.IsImagePath(manifest.Entry),
            _ => true,
        };
        if (!fits) throw PackageException.BadFormat("entry");
    }
}
