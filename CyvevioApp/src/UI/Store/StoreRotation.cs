using System.Collections.Generic;
using Cyvevio.Core.Stills;

namespace Cyvevio.App.UI.Store;

/// <summary>
/// Opens the rotation sheet in two ways the app uses it: restyling a playlist, or handing a run
/// of single wallpapers to the rotator.
/// </summary>
static class StoreRotation
{
    public static void Open(StoreContext ctx, Playlist existing, IReadOnlyList<string> items, IReadOnlyList<string> screens)
    {
        // The items passed in always replace the playlist's items; an existing playlist keeps its
        // other settings through the copy.
        var playlist = existing is null ? new Playlist { Items = [.. items] } : existing with { Items = [.. items] };
        RotationSheet.Show(ctx, new RotationDraft(playlist, screens));
    }
}
