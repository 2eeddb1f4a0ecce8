using System.Runtime.InteropServices;
using Microsoft.Win32;
using Windows.Win32.Foundation;

namespace Cyvevio.Platform.Desktop;

/// <summary>
/// The Windows desktop background of each monitor, through the shell's IDesktopWallpaper.
/// Monitors are named by the shell's device path, which stays the same across restarts.
/// </summary>
public static class SystemWallpaper
{
    /// <summary>A monitor the shell knows, with its rectangle in virtual-screen pixels.</summary>
    public sealed record Monitor(string Id, int X, int Y, int Width, int Height);

    [ComImport, Guid("B92B56A9-8B55-4E14-9A89-0199BBB6F93B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDesktopWallpaper
    {
        void SetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorId, [MarshalAs(UnmanagedType.LPWStr)] string wallpaper);

        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorId);

        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetMonitorDevicePathAt(uint monitorIndex);

        uint GetMonitorDevicePathCount();

        /// <summary>S_OK for an attached monitor; S_FALSE for one the shell knows but isn't attached now.</summary>
        [PreserveSig]
        int GetMonitorRECT([MarshalAs(UnmanagedType.LPWStr)] string monitorId, out RECT displayRect);
    }

    [ComImport, Guid("C2CF3110-460E-4FC1-B9D0-8A1C0C9CC4BD")]
    private class DesktopWallpaper;

    private static IDesktopWallpaper Shell() => (IDesktopWallpaper)new DesktopWallpaper();

    /// <summary>
    /// Whether something other than the user's own choice decides the background: a wallpaper
    /// policy, a managed (CSP) desktop image or Windows Spotlight. Any of them reverts a Set.
    /// </summary>
    public static bool ManagedByWindows()
    {
        const string policy = @"Software\Microsoft\Windows\CurrentVersion\Policies\System";
        foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            using RegistryKey? key = root.OpenSubKey(policy);
            if (key?.GetValue("Wallpaper") is string { Length: > 0 })
                return true;
        }

        using (RegistryKey? csp = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\PersonalizationCSP"))
            if (csp?.GetValue("DesktopImageStatus") is 1)
                return true;

        using RegistryKey? spotlight = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\DesktopSpotlight\Settings");
        return spotlight?.GetValue("EnabledState") is 1;
    }

    /// <summary>
    /// The attached monitors. The shell also lists monitors seen before but not connected now;
    /// those have no rectangle and are left out.
    /// </summary>
    public static IReadOnlyList<Monitor> Monitors()
    {
        var shell = Shell();
        var result = new List<Monitor>();
        uint count = shell.GetMonitorDevicePathCount();
        for (uint i = 0; i < count; i++)
        {
            string id = shell.GetMonitorDevicePathAt(i);
            if (shell.GetMonitorRECT(id, out RECT r) != 0) continue;
            result.Add(new Monitor(id, r.left, r.top, r.right - r.left, r.bottom - r.top));
        }
        return result;
    }

    /// <summary>The image path shown on the monitor; null when it has none.</summary>
    public static string? Get(string monitorId) => Shell().GetWallpaper(monitorId) is { Length: > 0 } path ? path : null;

    /// <summary>Shows the image at <paramref name="path"/> on the monitor; an empty path leaves it without one.</summary>
    public static void Set(string monitorId, string path) => Shell().SetWallpaper(monitorId, path);
}
