using Cyvevio.Core.Package;

namespace Cyvevio.App.UI.Store;

/// <summary>
/// Everything the rotation card needs, resolved once per refresh — the card stays a dumb view, and the
/// decision of what this screen is doing (pinned to one wallpaper, or shuffling a playlist) lives next
/// to the Shows model it reads.
/// </summary>
internal sealed record ScreenContent(string Title, string Detail, bool IsStill, string? Picture)
{
    /// <param name="thumbs">Picture per hand-authored wallpaper, straight off its status summary.</param>
    public static ScreenContent Of(
        UiState s, UiScreen screen, IReadOnlyDictionary<string, string?> thumbs)
    {
        // Lookup order is the status-summary thumbnail, then the installed wallpaper, then the
        // lineup; a null entry in thumbs falls through to the next source rather than ending the
        // search.
        string? Thumb(string id) =>
            thumbs.GetValueOrDefault(id)
            ?? s.Wallpapers.FirstOrDefault(w => w.Id == id)?.Thumbnail
            ?? s.Lineup?.FirstOrDefault(w => w.Id == id)?.Thumbnail;

        var shows = screen.Shows;
        if (shows is not null && s.Playlists?.FirstOrDefault(p => p.WallpaperId == shows) is { } playlist)
        {
            var items = playlist.Playlist.Items;
            // The item this screen shows; when that is not known ShowingId gives the playlist's own
            // id, which has no current picture.
            var shown = ImagesKit.ShowingId(s, screen);
            var current = shown == shows ? null : shown;
            var picture = current is null
                ? null
                : s.Images?.FirstOrDefault(i => i.Id == current)?.Path ?? Thumb(current);
            // With no scheduled change the detail names launch instead of a countdown.
            var next = playlist.NextChange is { } at
                ? L.F("rotation.status.next", StoreFormat.Duration(at, null))
                : L.S("rotation.status.launch");
            return new ScreenContent(
                L.F("rotation.status", items.Count), CatalogStore.Capitalized(L.S("badge.still")) + " · " + next, true, picture);
        }

        // Reached both when the screen shows nothing and when no playlist matches; the title falls
        // back to the raw id, then empty.
        var wallpaper = s.Wallpapers.FirstOrDefault(w => w.Id == screen.Shows) ?? s.Lineup?.FirstOrDefault(w => w.Id == screen.Shows);
        var still = wallpaper?.Type == WallpaperType.Image;
        return new ScreenContent(
            wallpaper?.Title ?? screen.Shows ?? "",
            CatalogStore.Capitalized(L.S(still ? "badge.still" : "badge.live")),
            still,
            screen.Shows is { } id ? Thumb(id) : null);
    }
}
