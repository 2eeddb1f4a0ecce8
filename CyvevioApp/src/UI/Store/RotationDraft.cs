using System.Collections.Generic;
using Cyvevio.Core.Stills;

namespace Cyvevio.App.UI.Store;

/// <summary>
/// A rotation being edited: the playlist and the screens it targets.
/// </summary>
internal sealed record RotationDraft(Playlist Playlist, IReadOnlyList<string> Screens);
