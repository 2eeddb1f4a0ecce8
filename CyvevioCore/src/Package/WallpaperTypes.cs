/*
 * Tells whether a path names an image by matching its extension, without the dot and ignoring
 * case, against a fixed list.
 */
namespace Cyvevio.Core.Package;

public static class WallpaperTypes
{
    /// <summary>The image formats recognised by <see cref="IsImagePath"/>.</summary>
    public static readonly IReadOnlyList<string> ImageExtensions = ["png", "jpg", "jpeg", "heic", "heif"];

    /// <summary>
    /// A path like "a/photo.PNG" yields "png" and matches, while a path with no extension yields an
    /// empty string and never matches.
    /// </summary>
    public static bool IsImagePath(string path) =>
        ImageExtensions.Contains(Path.GetExtension(path).TrimStart('.').ToLowerInvariant());
}
