using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Cyvevio.App;

/// <summary>The Windows screen saver: TallaRia.scr is a second name for this
/// program, recognised by its file name and switching into the saver host
/// (ScreenSaver.cs). Windows starts a saver when the PC has been idle for the
/// registered timeout; the ".scr" lives in settings.json's folder.</summary>
internal static class ScreenSaverSetup
{
    private const string Desktop = @"Control Panel\Desktop";

    private static string ScrPath => Path.Combine(Settings.Folder, "TallaRia.scr");

    /// <summary>Whether Windows would run us.</summary>
    public static bool Enabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(Desktop);
            // Enabled is true only when the registry points at exactly this ".scr" and the saver
            // is switched on; some other saver counts as disabled.
            return key?.GetValue("SCRNSAVE.EXE") is string path && path.Equals(ScrPath, StringComparison.OrdinalIgnoreCase) && key.GetValue("ScreenSaveActive") as string == "1";
        }
    }

    public static int TimeoutMinutes
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(Desktop);
            // The registry holds seconds as a string; for example "600" gives 10 minutes. A value
            // under 60 seconds gives 1 minute, and a missing or invalid value gives 5.
            return key?.GetValue("ScreenSaveTimeOut") is string s && int.TryParse(s, out var t) && t > 0
                ? Math.Max(1, t / 60) : 5;
        }
    }

    public static void Enable(int minutes)
    {
        // The ".scr" is rebuilt before the registry points at it, so Windows never finds a stale
        // or missing file.
        Refresh();
        using var key = Registry.CurrentUser.CreateSubKey(Desktop)!;
        key.SetValue("SCRNSAVE.EXE", ScrPath);
        key.SetValue("ScreenSaveActive", "1");
        // The timeout is kept between 1 and 120 minutes, for example 200 becomes 7200 seconds.
        key.SetValue("ScreenSaveTimeOut",
            (Math.Clamp(minutes, 1, 120) * 60).ToString(System.Globalization.CultureInfo.InvariantCulture));
        Broadcast(true, Math.Clamp(minutes, 1, 120));
    }

    public static void Disable()
    {
        using var key = Registry.CurrentUser.CreateSubKey(Desktop)!;
        // The saver is only cleared when it is ours, so a saver the user picked elsewhere stays in
        // place.
        if (key.GetValue("SCRNSAVE.EXE") is string path &&
            path.Equals(ScrPath, StringComparison.OrdinalIgnoreCase))
        {
            key.DeleteValue("SCRNSAVE.EXE", false);
            key.SetValue("ScreenSaveActive", "0");
            Broadcast(false, 0);
        }
    }

    /// <summary>Keep the ".scr" pointing at this very executable, rebuilt as a
    /// hard link so it is a complete file to Windows and a second name for us
    /// (a copy where linking fails). Nothing happens when running as the ".scr"
    /// itself, and a ".scr" that cannot be deleted is left as it is.
    /// Settings.ScrAppFolderFile ("TallaRia.scr.app") records where the
    /// app's files actually are, so a saver started from the ".scr" can find
    /// its real folder.</summary>
    public static void Refresh()
    {
        var exe = Environment.ProcessPath;
        // A run from the ".scr" must not delete and relink itself, since that file is the running
        // image.
        if (exe == null || exe.EndsWith(".scr", StringComparison.OrdinalIgnoreCase)) return;
        Directory.CreateDirectory(Settings.Folder);
        try { File.WriteAllText(Path.Combine(Settings.Folder, Settings.ScrAppFolderFile), Settings.AppFolder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // A ".scr" that is locked, for example while the saver runs, is left as it is, and the
        // refresh stops there.
        try { File.Delete(ScrPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
        if (!CreateHardLinkW(ScrPath, exe, 0))
            File.Copy(exe, ScrPath, true);
    }

    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    private static extern bool CreateHardLinkW(string link, string existing, nint security);
    [DllImport("user32")]
    private static extern bool SystemParametersInfoW(uint action, uint param, nint pv, uint flags);

    /// <summary>Tell running programs the saver's state changed.</summary>
    private static void Broadcast(bool active, int minutes)
    {
        // The final argument 2 is SPIF_SENDCHANGE, which sends the change out as a broadcast.
        SystemParametersInfoW(17, (uint)(active ? 1 : 0), 0, 2);   // SPI_SETSCREENSAVEACTIVE
        if (active) SystemParametersInfoW(15, (uint)(minutes * 60), 0, 2);  // SPI_SETSCREENSAVETIMEOUT
    }
}
