using Cyvevio.Core.Licensing;
using Cyvevio.Core.Package;

namespace Cyvevio.App.UI;

/// <summary>Skiny shape výstupu nativního jádra pro vazbu v UI vrstvě.</summary>
internal sealed record UiPremium(
    bool IsPremium,
    string Plan,
    DateTimeOffset? PlanEnds,
    DateTimeOffset? LicenseExpires,
    string DeviceId,
    string OrderCode,
    bool KeyMismatch,
    string PendingCheckoutUrl,
    bool Busy,
    string Message,
    Rail DefaultRail,
    string KeyKind,
    bool AlphaOpen,
    string Coupon = null,
    int CouponDiscount = 0);

/// <summary>
/// One catalogue entry as the interface binds it; LocalId is set separately through init.
/// </summary>
internal sealed record UiCatalogItem(
    string Id, string Title, WallpaperType Type,
    Cyvevio.Core.Catalog.CatalogCategory? Category, bool Premium, bool Installed,
    string ThumbUrl, string PreviewUrl,
    int Installs, DateTimeOffset? Created, string Stem,
    // Konec prémiové garantované dostupnosti — null = zamčené (nebo bez garance).
    DateTimeOffset? FreeUntil = null)
{
    // Je-li položka dnes zdarma díky aktivní garanci, chová se jako odemčená.
    public bool LockedFor(UiPremium p) => Premium && !p.IsPremium && FreeUntil is null;
    /// <summary>
    /// Locked only when the item is premium, the user has no premium licence and FreeUntil is null;
    /// any FreeUntil value unlocks it, since the date itself is never compared here.
    /// </summary>
    public string LocalId { get; init; }

    /// <summary>Titulní obrázek, ne animace (animace je v ukázce s načtením).</summary>
    public bool IsStill => Type == WallpaperType.Image;
}

/// <summary>
/// Loaded defaults to true, so only a caller that passes false marks the catalogue as not yet
/// fetched.
/// </summary>
internal sealed record UiCatalog(
    IReadOnlyList<UiCatalogItem> Items, bool Loading,
    string Error, string Installing,
    string Message, int Tone,
    // Katalog se stahuje i pro ploty, které aplikace vůbec nepoužívají (jen živou plochu).
    // Bez příznaku „načteno" by jejich nahrávání zobrazovalo, že katalog nejde načíst.
    bool Loaded = true);
