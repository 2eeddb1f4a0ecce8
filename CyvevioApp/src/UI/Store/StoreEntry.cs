namespace Cyvevio.App.UI.Store;

/// <summary>
/// One card the Store can show — a hand-designed wallpaper, a photo in the library, or an auto photo theme.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Picture"/> is a <i>local file path</i>, so it loads with no login state and no network — read
/// off the <c>UiWallpaper</c>'s <c>thumbnail</c>.
/// </para>
/// <para>
/// <see cref="Width"/> / <see cref="Height"/> feed <see cref="ResolutionLabel"/>; 0/0 means "no dimensions"
/// (the wallpaper-card case).
/// </para>
/// </remarks>
internal sealed record StoreEntry(
    string Id, string Title, bool IsPhoto, bool IsStill, bool Locked, string Picture, int Width = 0, int Height = 0)
{
    /// <summary>
    /// The resolution chip — present only for a photo that knows its own pixel size. Hand-authored
    /// cards and Auto themes have no single photo to read dimensions off, so they show no chip.
    /// </summary>
    public string? ResolutionLabel => IsPhoto && Width > 0 ? StoreFormat.Resolution(Width, Height) : null;
}
