using Cyvevio.Core.Package;
using Cyvevio.Core.Stills;
using System;
using System.Collections.Generic;

namespace Cyvevio.App.UI;

/// <summary>
/// Seq numbers each notice so two notices with the same Text stay distinct records, since record
/// equality compares every field.
/// </summary>
internal sealed record UiNotice(int Seq, string Text);

/// <summary>One still in the user's library.</summary>
internal sealed record UiImage(string Id, string Title, string Path, int Width, int Height);

/// <summary>
/// A playlist plus the controller's live state for it: the devices it targets and what it is
/// showing now. The presenters bind to this rather than to <see cref="Cyvevio.Core.Stills.Playlist"/>
/// so they need not know how the playlist is stored.
/// </summary>
internal sealed record UiPlaylist(
    Cyvevio.Core.Stills.Playlist Playlist,
    IReadOnlyList<string> Devices,
    int Count,
    int Position,
    DateTimeOffset? NextChange,
	IReadOnlyList<string>? Showing = null)
{
    /// <summary>
    /// Id and WallpaperId read through to the wrapped Playlist, so they always match it and cannot
    /// be set apart from it by a with-expression.
    /// </summary>
    public string Id => Playlist.Id;
    public string WallpaperId => Playlist.WallpaperId;
}

/// <summary>A wallpaper in the catalogue or a user's library.</summary>
internal sealed record UiWallpaper(
    string Id,
    string Title,
    WallpaperType Type,
    bool Featured,
    bool BuiltIn,
    string? Thumbnail,
    bool Starred,
    // Publishing-only flags copied from the catalogue entry: locked (exclusives) and
    // shareable ("Made with Cyvevio" banner + badge).
    bool Locked = false,
    bool Shareable = false,
    bool Premium = false);
