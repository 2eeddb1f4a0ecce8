/*
 * Declares the commands the user interface can send to the app in one interface: choosing,
 * configuring and previewing wallpapers; power, music, startup, screen saver, rotation and
 * schedule settings; importing, exporting and removing items; licensing and checkout; catalog
 * loading and installs; playlists; and stepping between wallpapers.
 */
using System.Collections.Generic;
using Cyvevio.Core.Config;
using Cyvevio.Core.Licensing;
using Cyvevio.Core.Power;
using Cyvevio.Core.Schedule;
using Cyvevio.Core.Stills;

namespace Cyvevio.App.UI;

/// <summary>Everything the interface can ask the app to do.</summary>
internal interface IUiActions
{
    /// <summary>
    /// The device argument may be left out, in which case it is passed as null.
    /// </summary>
    void Pick(string id, string? device = null);
    void RequestConfig(string id);
    void RequestPreview(string id, int width, int height);
    void SetConfig(string id, string key, ConfigValue value);
    void ResetConfig(string id);
    void RemoveDownloaded();
    void SetFrozen(bool frozen);
    void SetBattery(BatteryBehavior b);
    void SetReactToMusic(bool on);
    void SetAudioSensitivity(double db);
    void SetStartWithWindows(bool on);
    /// <summary>
    /// The screen saver and rotation setters each take an on flag and a minutes value in a single
    /// call.
    /// </summary>
    void SetScreenSaver(bool on, int minutes);
    void SetRotation(bool on, int minutes);
    void SetSchedule(bool on, IReadOnlyList<ScheduleEntry> entries);
    void Import(string path);
    void Remove(string id);
    void ToggleStar(string id);
    void Export(string id, string path);
    void OpenLogs();
    void SendLogs();
    void SetLanguage(string choice);
    void Activate(string code);
    void Deactivate();
    void Purchase(Rail rail, string email);
    void ApplyCoupon(string code, string email);
    void RemoveCoupon();
    void ReopenCheckout();
    void AbandonCheckout();
    void CheckActivation();
    void RefreshCatalog();
    void RefreshCatalogNow();
    void LoadCatalogIfNeeded();
    void InstallFromCatalog(string recordId, string device);
    void SetShareUsage(bool on);
    void RequestPaywall(string reason);
    void UseOnLockScreen(string id);
    void SetMatchDesktop(bool on);
    void ImportImages(IReadOnlyList<string> paths);
    void RemoveImages(IReadOnlyList<string> ids);
    void SpreadAcrossScreens(IReadOnlyList<string> ids);
    /// <summary>
    /// A playlist is started on a list of devices, while stopping and advancing take only a string
    /// id.
    /// </summary>
    void StartPlaylist(Playlist playlist, IReadOnlyList<string> devices);
    void StopPlaylist(string id);
    void AdvancePlaylist(string id);
    void SetRotationFavoritesOnly(bool on);
    void SetDesktopMenu(bool on);
    /// <summary>
    /// The step is given as an int delta together with the device it concerns.
    /// </summary>
    void StepWallpaper(int delta, string device);
    void ClearPremiumMessage();
}
