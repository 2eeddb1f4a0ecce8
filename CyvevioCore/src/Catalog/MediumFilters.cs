using Cyvevio.Core.Package;

namespace Cyvevio.Core.Catalog;

/// <summary>Browse "Medium" filter.</summary>
public enum MediumFilter
{
    All = 0,
    Video = 1,
    Shader = 2,
    Web = 3,
    Image = 4
}

/// <summary>
/// Extension helpers for the browse Medium filter. A null medium never matches, so an untyped item
/// is hidden under every filter, All included.
/// </summary>
public static class MediumFilters
{
    /// <summary>Whether <paramref name="t"/> belongs to this filter. <see cref="MediumFilter.All"/> matches
    /// any known medium; an item with no medium matches nothing.</summary>
    public static bool Matches(this MediumFilter f, WallpaperType? t) => f switch
    {
        MediumFilter.All => t is not null,
        MediumFilter.Video => t == WallpaperType.Video,
        MediumFilter.Shader => t == WallpaperType.Hlsl,
        MediumFilter.Web => t == WallpaperType.Web,
        MediumFilter.Image => t == WallpaperType.Image,
        _ => false,
    };

    /// <summary>
    /// Key is "medium." plus the lowercased enum name, e.g. Shader gives "medium.shader", so
    /// renaming a member changes its string key.
    /// </summary>
    public static string StringKey(this MediumFilter f) => "medium." + f.ToString().ToLowerInvariant();
}
