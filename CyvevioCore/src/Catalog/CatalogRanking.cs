/*
 * Declares fourteen catalog categories and two catalog sort orders, each member pinned to an
 * explicit integer value.
 */
namespace Cyvevio.Core.Catalog;

public enum CatalogCategory
{
    Seasonal = 0,
    NeonCoast = 1,
    AudioReactor = 2,
    LiquidMetal = 3,
    PixelArt = 4,
    Cozy = 5,
    Brazil = 6,
    Space = 7,
    Nature = 8,
    Abstract = 9,
    Electronic = 10,
    Topographic = 11,
    Music = 12,
    Clocks = 13
}

public enum CatalogSort
{
    Newest = 0,
    Popular = 1
}
