namespace Cyvevio.Core.Catalog;

/// <summary>
/// The seven-collection lineup that sits on top of <see cref="CatalogCategory"/>. The
/// mapping from a catalog item to a collection is just <see cref="CatalogCategories.Of"/>, so a
/// collection needs nothing the catalog does not already carry: no tag list, no cover URL.
/// </summary>
public sealed record FeaturedCollection(CatalogCategory Category, bool IsNew, string CoverStem, string Banner)
{
    /// <summary>Banner art lives under its own prefix on the media host.</summary>
    public const string BannerBase = "https://media.example/banners/";

    /// <summary>Declaration order is the display order — New-badged collections lead, then the three without a badge.</summary>
    public static readonly FeaturedCollection[] Lineup =
    [
        new(CatalogCategory.NeonCoast,   IsNew: true,  "neon-coast-neon-boulevard",     "neon-coast-1.jpg"),
        new(CatalogCategory.Seasonal,    IsNew: true,  "christmas-ukiyoe",              "seasonal-1.jpg"),
        new(CatalogCategory.LiquidMetal, IsNew: true,  "liquid-metal-iridescent",       "liquid-metal-1.jpg"),
        new(CatalogCategory.PixelArt,    IsNew: true,  "pixel-bit-lighthouse-cliff",    "pixel-art-1.jpg"),
        new(CatalogCategory.AudioReactor, IsNew: false, "audio-aurora",                 "audio-reactor-1.jpg"),
        new(CatalogCategory.Brazil,       IsNew: false, "cozy-rio-de-janeiro",          "brazil-1.jpg"),
        new(CatalogCategory.Cozy,         IsNew: false, "cozy-winter-cabin",            "cozy-1.jpg"),
    ];

    /// <summary>
    /// Banner is a bare file name appended to the fixed prefix, e.g. "brazil-1.jpg" becomes
    /// BannerBase plus that name.
    /// </summary>
    public string BannerUrl => BannerBase + Banner;

    /// <summary>One line of marketing copy: <c>featured.blurb.&lt;slug&gt;</c>.</summary>
    public string BlurbKey => "featured.blurb." + Category.Slug();

    /// <summary>Lineup order, minus any collection with an empty catalog. A category with zero
    /// wallpapers is skipped entirely rather than rendering an empty carousel slide.</summary>
    public static List<Slide> Slides(IReadOnlyList<CatalogItem> items) =>
        Lineup.Select(c =>
        {
            // Membership goes through the same category rule the catalog uses, so the slide count
            // always equals what the category view would show for these items.
            var inCategory = items.Where(i => CatalogCategories.Of(i) == c.Category).ToList();

            // The collection's own cover, not whatever happens to be the most popular that day.
            // Most-downloaded fallback is for a category whose cover stem is missing from the catalog.
            var cover = inCategory.FirstOrDefault(i => i.BundleStem == c.CoverStem)
                        ?? inCategory.MaxBy(i => i.DownloadCount);
            // A null slide means the category has no items at all; OfType drops it, so the result
            // can be shorter than the lineup while keeping lineup order.
            return cover is null ? null : new Slide(c, inCategory.Count, cover);
        }).OfType<Slide>().ToList();

    /// <summary>
    /// Count is the number of items in the collection's category, not just those shown; Cover is
    /// always one of those items.
    /// </summary>
    public sealed record Slide(FeaturedCollection Collection, int Count, CatalogItem Cover);
}
