/*
 * Keeps one borderless wallpaper window per monitor attached to the desktop host, and rebuilds
 * them when that attachment breaks. A driver calls Maintain repeatedly. When no rebuild is
 * pending, it checks the host's health at most once per CheckMs. On Buried it restacks; on Lost it
 * tears down and schedules a rebuild with backoff. Explorer-restart and display-change messages
 * only call Schedule, so rebuilds happen inside Maintain alone. Window creation, attachment and
 * destruction run on the shared desktop thread, and Changed fires after each attach and after any
 * teardown that removed screens.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Cyvevio.Platform.Desktop;

/// <summary>
/// Owns one wallpaper window per monitor: sense the desktop, create, attach, watch for
/// the layout going away, rebuild.
///
/// Everything here is on the desktop thread EXCEPT the two sensing steps
/// (<see cref="DesktopHost.Locate"/> and <see cref="Monitors.All"/>), which are reads.
/// </summary>
[SupportedOSPlatform("windows10.0.17763.0")]
public sealed class DesktopScreens : IDisposable
{
    public sealed record Screen(DisplayMonitor Monitor, HWND Window);

    public event Action<IReadOnlyList<Screen>>? Changed;
    public event Action<string>? Log;

    readonly DesktopThread _thread = DesktopThread.Shared;
    readonly MessageWindow _messages;
    readonly List<Screen> _screens = new();
    /// <summary>
    /// Handle snapshot passed to Check and Restack. Rebuild and Teardown keep it matched to
    /// _screens.
    /// </summary>
    HWND[] _windows = Array.Empty<HWND>();

    DesktopHost? _host;
    bool _rebuild = true;
    long _retryAt;
    long _checkAt;
    DesktopHost.Health _health;
    /// <summary>
    /// Counts consecutive Lost results. An Ok result resets it, but Buried leaves it unchanged.
    /// </summary>
    int _lostStreak;

    const int RetryMs = 500;
    const int DisplaySettleMs = 750;
    const int CheckMs = 250;
    const int MaxBackoffMs = 30_000;

    public DesktopScreens(MessageWindow messages)
    {
        _messages = messages;
        messages.ExplorerRestarted += () => { Log?.Invoke("TaskbarCreated: re-attaching"); Schedule(0); };
        messages.DisplaysChanged += () => { Log?.Invoke("WM_DISPLAYCHANGE: rebuilding"); Schedule(DisplaySettleMs); };
    }

    public IReadOnlyList<Screen> Screens => _screens;

    public bool IsOurs(HWND h) => _screens.Any(s => s.Window == h);

    /// <summary>
    /// Each call replaces the deadline, so Schedule(0) after Schedule(750) makes the next Maintain
    /// rebuild at once.
    /// </summary>
    void Schedule(int delayMs) { _rebuild = true; _retryAt = Environment.TickCount64 + delayMs; }

    /// <summary>Called repeatedly by the driver: cheap when all is well, the loop that
    /// re-attaches the windows when it is not. Also polls the layout
    /// between Explorer messages so nothing depends entirely on WM_DISPLAYCHANGE arriving.</summary>
    public void Maintain()
    {
        long now = Environment.TickCount64;

        if (!_rebuild && _host is not null && now >= _checkAt)
        {
            _checkAt = now + CheckMs;
            DesktopHost.Health h = _host.Check(_windows);
            if (h == DesktopHost.Health.Buried)
            {
                // A WorkerW is in front of the wallpaper. One Z-order fix; the windows themselves are fine.
                if (_health != DesktopHost.Health.Buried) Log?.Invoke("a WorkerW covered the wallpaper (Windows background changed?); restacking");
                var h0 = _host; var ws = _windows; _thread.Invoke(() => h0.Restack(ws));
            }
            else if (h == DesktopHost.Health.Lost)
            {
                // The shift exponent is capped at 6. Streak 0 gives 500 ms, 2 gives 2000 ms, and 6
                // or more gives 500<<6 = 32000 ms, clamped to 30000.
                int wait = Math.Min(RetryMs << Math.Min(_lostStreak, 6), MaxBackoffMs);
                Log?.Invoke($"desktop windows destroyed, detached or hidden (Explorer restarted?); re-attaching in {wait} ms");
                _lostStreak++;
                Teardown();
                Schedule(wait);
            }
            else _lostStreak = 0;
            _health = h;
        }

        // Also taken on the first call, since _rebuild starts true and _retryAt starts at 0.
        if (!_rebuild || now < _retryAt) return;

        // Runs before Locate so old windows are destroyed even when no host is found yet.
        Teardown();

        DesktopHost? host = DesktopHost.Locate();
        if (host is null)
        {
            Log?.Invoke("no desktop host yet; retrying");
            Schedule(RetryMs);
            return;
        }

        foreach (DisplayMonitor m in Monitors.All())
        {
            HWND hwnd = _thread.Invoke(() =>
            {
                var h = WindowClass.Get("CyvevioEngine.Wallpaper", false, false).Create(
                    WINDOW_EX_STYLE.WS_EX_TOOLWINDOW | WINDOW_EX_STYLE.WS_EX_NOACTIVATE,
                    WINDOW_STYLE.WS_POPUP,
                    (int)m.Bounds.X, (int)m.Bounds.Y, (int)m.Bounds.Width, (int)m.Bounds.Height,
                    "CyvevioEngine",
                    WallpaperProc);
                host.Attach(h, m.Bounds);
                return h;
            });
            _screens.Add(new Screen(m, hwnd));
        }

        _host = host;
        _windows = _screens.Select(s => s.Window).ToArray();
        _health = DesktopHost.Health.Ok;
        // Based on the time read at the start of this call, so the first health check follows
        // within about CheckMs.
        _checkAt = now + CheckMs;
        _rebuild = false;
        Log?.Invoke($"attached {_screens.Count} screen(s), layout {host.Kind}");
        Changed?.Invoke(_screens);
    }

    // ----- window procedure --------------------------------------------------------------

    static LRESULT? WallpaperProc(HWND h, uint msg, WPARAM w, LPARAM l) => msg switch
    {
        PInvoke.WM_ERASEBKGND => new LRESULT(1),
        PInvoke.WM_NCHITTEST => new LRESULT(-1),  // HTTRANSPARENT
        _ => null,
    };

    // ----- teardown ----------------------------------------------------------------------

    void Teardown()
    {
        // Copied to a list first because _screens is cleared below, while the destroy loop runs on
        // the desktop thread.
        List<HWND> windows = _screens.Select(s => s.Window).ToList();
        if (windows.Count > 0)
        {
            _thread.Invoke(() =>
            {
                // IsWindow skips handles that are already gone, such as windows destroyed along
                // with Explorer.
                foreach (HWND h in windows)
                    if (PInvoke.IsWindow(h)) PInvoke.DestroyWindow(h);
            });
        }

        bool had = _screens.Count > 0;
        _screens.Clear();
        _host = null;
        _windows = Array.Empty<HWND>();

        // Raised only when screens were actually removed, and the handlers receive the live list,
        // now empty.
        if (had) Changed?.Invoke(_screens);
    }

    public void Dispose()
    {
        Teardown();
        // After its own windows are destroyed, the system wallpaper is refreshed.
        DesktopHost.RefreshSystemWallpaper();
    }
}
