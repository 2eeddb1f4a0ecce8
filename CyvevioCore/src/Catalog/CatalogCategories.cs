/*
 * Turns catalog categories into URL-style slugs and string-table keys, and assigns a catalog item
 * to a category. The slug map is built from the same slug function, and aliases cover alternate
 * tag spellings. An item's tags are checked first, in order, and only if none match are its
 * bundle-stem prefix rules tried.
 */
using System.Text.Json;
using Cyvevio.Core.Package;

namespace Cyvevio.Core.Catalog;

public static class CatalogCategories
{
    public static readonly CatalogCategory[] All = Enum.GetValues<CatalogCategory>();

    /// <summary>
    /// ToDictionary throws if two categories produce the same slug, which would fail this class's
    /// static initialisation.
    /// </summary>
    private static readonly Dictionary<string, CatalogCategory> BySlug = All.ToDictionary(Slug);

    private static readonly Dictionary<string, CatalogCategory> Aliases = new()
    {
        ["now-playing"] = CatalogCategory.Music,
        ["clock"] = CatalogCategory.Clocks,
        ["topo"] = CatalogCategory.Topographic,
        ["astro"] = CatalogCategory.Space,
        ["pixel-bit"] = CatalogCategory.PixelArt,
    };

    /// <summary>Bundle-stem prefixes, checked in order when no tag names a category.</summary>
    private static readonly (string Prefix, CatalogCategory Category)[] StemRules =
    [
        ("christmas-", CatalogCategory.Seasonal),
        ("audio-", CatalogCategory.AudioReactor),
        ("liquid-metal-", CatalogCategory.LiquidMetal),
        ("neon-coast-", CatalogCategory.NeonCoast),
        ("pixel-bit-", CatalogCategory.PixelArt),
        ("cozy-", CatalogCategory.Cozy),
        ("nebula-", CatalogCategory.Space),
        ("planet-", CatalogCategory.Space),
        ("web-stars", CatalogCategory.Space),
        ("starfield", CatalogCategory.Space),
        ("snowfall", CatalogCategory.Nature),
        ("aurora", CatalogCategory.Nature),
        ("smoke", CatalogCategory.Abstract),
        ("plasma", CatalogCategory.Abstract),
        ("scribbles", CatalogCategory.Abstract),
        ("synthwave", CatalogCategory.Abstract),
        ("elec-", CatalogCategory.Electronic),
        ("topo-", CatalogCategory.Topographic),
        ("now-playing", CatalogCategory.Music),
        ("clock-", CatalogCategory.Clocks),
    ];

    /// <summary>
    /// Multi-word names get hyphens; every other name is just lowercased, so Space becomes "space".
    /// </summary>
    public static string Slug(this CatalogCategory c) => c switch
    {
        CatalogCategory.AudioReactor => "audio-reactor",
        CatalogCategory.LiquidMetal => "liquid-metal",
        CatalogCategory.NeonCoast => "neon-coast",
        CatalogCategory.PixelArt => "pixel-art",
        _ => c.ToString().ToLowerInvariant(),
    };

    public static string StringKey(this CatalogCategory c)
    {
        var name = c.ToString();
        // Only the first character is lowercased, so LiquidMetal becomes "category.liquidMetal".
        return "category." + char.ToLowerInvariant(name[0]) + name[1..];
    }

    /// <summary>The category an item belongs to: the first tag that is a slug or alias wins, then the
    /// bundle-stem prefix rules; <c>null</c> if nothing matches.</summary>
    public static CatalogCategory? Of(CatalogItem item)
    {
        // The slug and alias keys are all lowercase and the dictionaries compare case-sensitively,
        // so each tag is lowercased before lookup.
        foreach (var tag in item.Tags.Select(t => t.ToLowerInvariant()))
        {
            // For each tag the slug match is tried before the alias; the first tag that matches
            // either one ends the search.
            if (BySlug.TryGetValue(tag, out var category) || Aliases.TryGetValue(tag, out category))
                return category;
        }

        var stem = item.BundleStem.ToLowerInvariant();
        // The first matching prefix in list order wins. Entries without a hyphen also match longer
        // stems, so "aurora-x" maps to Nature.
        foreach (var (prefix, category) in StemRules)
        {
            if (stem.StartsWith(prefix, StringComparison.Ordinal))
                return category;
        }
        return null;
    }
}
