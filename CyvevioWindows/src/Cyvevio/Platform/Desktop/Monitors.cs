using System.Runtime.Versioning;
using Cyvevio.Core.Power;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;

namespace Cyvevio.Platform.Desktop;

/// <summary>
/// One immutable row per monitor: geometry plus refresh rate. A content policy needs exactly this and
/// nothing of the windowing, so the policy logic runs without a desktop to attach to.
/// </summary>
[SupportedOSPlatform("windows10.0.17763.0")]
public sealed record DisplayMonitor(
    string Device,   // \\.\DISPLAY2, stable enough to tell two identical monitors apart
    Rect Bounds,     // device pixels, for placing a window
    Rect WorkArea,
    bool Primary,
    int RefreshHz);  // effective rate; where EnumDisplaySettingsW declines, 60

[SupportedOSPlatform("windows10.0.17763.0")]
public static class Monitors
{
    /// <summary>Every monitor right now. Never cached on purpose: attach must see the world as
    /// it is, and the layout moves out from under us often enough that a cached answer is wrong
    /// more often than it is fast.</summary>
    public static unsafe List<DisplayMonitor> All()
    {
        var result = new List<DisplayMonitor>();
        // The callback runs synchronously inside EnumDisplayMonitors, so filling the local list
        // from it is complete when the call returns.
        PInvoke.EnumDisplayMonitors(HDC.Null, (RECT?)null, (HMONITOR h, HDC _, RECT* _, LPARAM _) =>
        {
            var info = new MONITORINFOEXW();
            // cbSize names the extended struct so GetMonitorInfo also fills szDevice.
            info.monitorInfo.cbSize = (uint)sizeof(MONITORINFOEXW);
            PInvoke.GetMonitorInfo(h, (MONITORINFO*)&info);
            string device = info.szDevice.ToString();
            var dm = new DEVMODEW { dmSize = (ushort)sizeof(DEVMODEW) };
            // Frequencies of 0 and 1 mean the hardware default rather than a rate, so they fall
            // back to 60 as the call failing does.
            int hz = PInvoke.EnumDisplaySettings(device, ENUM_DISPLAY_SETTINGS_MODE.ENUM_CURRENT_SETTINGS, ref dm) && dm.dmDisplayFrequency > 1
                ? (int)dm.dmDisplayFrequency : 60;
            result.Add(new DisplayMonitor(device,
                Native.ToRect(info.monitorInfo.rcMonitor),
                Native.ToRect(info.monitorInfo.rcWork),
                (info.monitorInfo.dwFlags & 1u) != 0,
                hz));
            // Returning true keeps enumeration going to the last monitor.
            return true;
        }, 0);
        return result;
    }
}
