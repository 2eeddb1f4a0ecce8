namespace Cyvevio.Core.Catalog;

public sealed partial record CatalogItem
{
    /// <summary>
    /// Whether this build can install the item: it has a Windows render path (a shader row only
    /// once it has a Windows build).
    /// </summary>
    public bool AvailableOnWindows => WindowsType is not null;
}
