using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Dwm;
using Windows.Win32.UI.Accessibility;
using Windows.Win32.UI.WindowsAndMessaging;
using Cyvevio.Core.Power;
using Cyvevio.Platform.Desktop;

namespace Cyvevio.Platform.Power;

/// <summary>
/// Tracks what is on top of our wallpaper right now. WorkerW has no window event for
/// this, so the answer comes from a WinEvent hook plus EnumWindows.
///
/// A monitor counts as covered when the visible, opaque, non-shell windows together
/// cover its work area.
/// </summary>
public sealed class OcclusionTracker : IDisposable
{
    // Only the events that can change what covers the desktop.
    const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    const uint EVENT_SYSTEM_MOVESIZEEND = 0x000B;
    const uint EVENT_SYSTEM_MINIMIZESTART = 0x0016;
    const uint EVENT_SYSTEM_MINIMIZEEND = 0x0017;
    const uint EVENT_OBJECT_DESTROY = 0x8001;
    const uint EVENT_OBJECT_HIDE = 0x8003;
    const uint EVENT_OBJECT_LOCATIONCHANGE = 0x800B;
    const uint EVENT_OBJECT_CLOAKED = 0x8017;
    const uint EVENT_OBJECT_UNCLOAKED = 0x8018;

    static readonly HashSet<string> ShellClasses =
        new(StringComparer.Ordinal) { "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd" };

    readonly List<UnhookWinEventSafeHandle> _hooks = [];

    /// The hook delegate must be reachable from native code for as long as it's
    /// installed, so it's a field, not a local.
    readonly WINEVENTPROC _callback;
    readonly Func<HWND, bool> _isOurs;

    public bool Dirty { get; private set; } = true;

    public OcclusionTracker(Func<HWND, bool> isOurs)
    {
        _isOurs = isOurs;
        _callback = OnEvent;

        // One out-of-context hook per event range.
        foreach ((uint min, uint max) in new[]
        {
            (EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND),
            (EVENT_SYSTEM_MOVESIZEEND, EVENT_SYSTEM_MOVESIZEEND),
            (EVENT_SYSTEM_MINIMIZESTART, EVENT_SYSTEM_MINIMIZEEND),
            (EVENT_OBJECT_DESTROY, EVENT_OBJECT_HIDE),
            (EVENT_OBJECT_LOCATIONCHANGE, EVENT_OBJECT_LOCATIONCHANGE),
            (EVENT_OBJECT_CLOAKED, EVENT_OBJECT_UNCLOAKED)
        })
        {
            // Context 0 and thread 0 hook every process and thread; with no module handle and
            // out-of-context delivery, the callback runs on this thread's message loop, so that
            // thread has to pump messages.
            _hooks.Add(PInvoke.SetWinEventHook(min, max, null, _callback, 0, 0, 0));
        }
    }

    unsafe void OnEvent(HWINEVENTHOOK hook, uint ev, HWND hwnd, int idObject, int idChild,
        uint thread, uint time)
    {
        // Foreground changes always count; every other event only for the window
        // object itself, not its children.
        if (ev != EVENT_SYSTEM_FOREGROUND && (idObject != (int)OBJECT_IDENTIFIER.OBJID_WINDOW || idChild != 0))
        {
            return;
        }

        // The event only flags a recompute, so a burst of location changes during a drag costs one
        // EnumWindows pass at the next tick.
        Dirty = true;
    }

    /// Forces the next <see cref="Compute"/> without waiting for a WinEvent.
    public void MarkDirty() => Dirty = true;

    /// Windows are asked instead of remembered: a stale cache is worse than a quick
    /// EnumWindows pass.
    public Dictionary<string, bool> Compute(IEnumerable<DisplayMonitor> monitors, out List<Coverer> coverers)
    {
        // Cleared before enumerating, so an event that fires during the pass marks the result
        // stale again.
        Dirty = false;

        var found = new List<Coverer>();

        PInvoke.EnumWindows((h, _) =>
        {
            if (Counts(h, out Rect area))
            {
                found.Add(new Coverer(Native.ClassName(h), area));
            }

            return true;
        }, default);

        coverers = found;

        var rects = found.Select(c => c.Bounds).ToList();

        // A monitor is covered when the union of the counted rectangles covers its work area,
        // passed with the tolerance 2 and the limit 512; one window alone need not cover it.
        return monitors.ToDictionary(m => m.Device, m => FullscreenCoverage.IsCoveredByUnion(
            m.WorkArea, rects, 2d, 512));
    }

    unsafe bool Counts(HWND h, out Rect bounds)
    {
        bounds = default;

        // Windows that are hidden, minimized or ours never count.
        if (!PInvoke.IsWindowVisible(h) || PInvoke.IsIconic(h) || _isOurs(h))
        {
            return false;
        }

        if (ShellClasses.Contains(Native.ClassName(h)))
        {
            return false;
        }

        // cloaked: suspended UWP, another virtual desktop — `visible` by every other
        // measure, yet nothing on screen
        int cloaked = 0;

        if (PInvoke.DwmGetWindowAttribute(h, DWMWINDOWATTRIBUTE.DWMWA_CLOAKED,
            &cloaked, sizeof(int)).Succeeded && cloaked != 0)
        {
            return false;
        }

        // -20 is GWL_EXSTYLE.
        long ex = Native.GetWindowLongPtr(h, -20);

        // A transparent window passes every geometry test but hides nothing,
        // so it never counts.
        if ((ex & /*WS_EX_TRANSPARENT*/ 0x00000020) != 0)
        {
            return false;
        }

        if ((ex & /*WS_EX_LAYERED*/ 0x00080000) != 0)
        {
            byte alpha = 255;
            LAYERED_WINDOW_ATTRIBUTES_FLAGS flags = 0;

            // If the layered attributes can't be read, the window is treated as see-through.
            if (!PInvoke.GetLayeredWindowAttributes(h, null, &alpha, &flags))
            {
                return false;
            }

            // Any alpha below 255, even 254, means the wallpaper still shows through.
            if ((flags & LAYERED_WINDOW_ATTRIBUTES_FLAGS.LWA_ALPHA) != 0 && alpha < 255)
            {
                return false;
            }

            // a colour key makes the key colour pixels see-through, while
            // GetWindowRect still reports the whole rectangle
            if ((flags & LAYERED_WINDOW_ATTRIBUTES_FLAGS.LWA_COLORKEY) != 0)
            {
                return false;
            }
        }

        RECT r;

        if (PInvoke.DwmGetWindowAttribute(h, DWMWINDOWATTRIBUTE.DWMWA_EXTENDED_FRAME_BOUNDS,
            &r, (uint)sizeof(RECT)).Failed)
        {
            // DWM frame bounds leave out the invisible resize borders; GetWindowRect is the
            // fallback when DWM can't answer.
            PInvoke.GetWindowRect(h, out r);
        }

        bounds = Native.ToRect(r);

        return !bounds.IsEmpty;
    }

    public void Dispose()
    {
        foreach (UnhookWinEventSafeHandle h in _hooks)
        {
            h.Dispose();
        }
    }

    /// A window that was counted as covering the screen — kept so the log can name who,
    /// not just that something is there.
    public sealed record Coverer(string Class, Rect Bounds);
}
