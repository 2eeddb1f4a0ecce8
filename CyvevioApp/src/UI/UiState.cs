namespace Cyvevio.App.UI;

using Cyvevio.Core.Power;
using Cyvevio.Core.Schedule;

/// <summary>
/// A snapshot of everything the UI has to show. Immutable on purpose: the engine builds
/// one and the UI reads it, so no snapshot can exist in two different states at the same time.
/// </summary>
/// <param name="Screens">
/// Empty when the engine has no affinity authority: a foreign desktop process owns the
/// icons, and nothing can tell the engine where those icons are. An empty list means the
/// pin column disappears.
/// </param>
/// <param name="Language">The chosen interface language; null follows the system.</param>
/// <param name="Premium">The identity view.</param>
/// <param name="Catalog">The visible extras and the wallpaper lineup.</param>
/// <param name="ShareUsageCount">Whether the local usage counter is shared anonymously — opt-in.</param>
/// <param name="MatchDesktop">Whether the wallpaper should follow the shell surface.</param>
/// <param name="MatchDesktopBlocked">Whether that choice is unusable.</param>
/// <param name="Lineup">The rotation lineup: the chosen wallpapers, or every one.</param>
/// <param name="Images">The libraries the picker lists.</param>
/// <param name="Playlists">The named lineups.</param>
/// <param name="RotationFavoritesOnly">Whether rotation stays with the starred.</param>
/// <param name="StarredCount">How many wallpapers are starred.</param>
/// <param name="LogSend">The state of the log send, when there is one to show.</param>
internal sealed record UiState(
    string Version,
    IReadOnlyList<UiWallpaper> Wallpapers, IReadOnlyList<UiScreen> Screens,
    bool Frozen, BatteryBehavior Battery, bool ReactToMusic, double AudioSensitivity,
    bool Listening, bool StartWithWindows, string Status,
    bool ScreenSaver, int ScreenSaverMinutes,
    bool RotationEnabled, int RotationMinutes,
    bool ScheduleEnabled, IReadOnlyList<ScheduleEntry> Schedule,
    string? Language, UiPremium Premium, UiCatalog Catalog,
    bool ShareUsageCount,
    bool MatchDesktop, bool MatchDesktopBlocked,
    IReadOnlyList<UiWallpaper>? Lineup = null,
    IReadOnlyList<UiImage>? Images = null,
    IReadOnlyList<UiPlaylist>? Playlists = null,
    bool RotationFavoritesOnly = false,
    UiNotice? Notice = null,
    bool DesktopMenu = true,
    int StarredCount = 0,
    UiLogSend? LogSend = null);

/// <summary>The state of the log send, for the Settings window to show.</summary>
internal sealed record UiLogSend(bool Sending, string Reference, string Error);
