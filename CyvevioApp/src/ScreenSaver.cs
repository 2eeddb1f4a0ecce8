using System.Diagnostics;
using System.Runtime.InteropServices;
using Cyvevio.Core.Config;
using Cyvevio.Core.Power;
using Cyvevio.Platform;
using Cyvevio.Platform.Desktop;
using static Cyvevio.Platform.Desktop.DesktopScreens;
using Cyvevio.Platform.Shell;
using Cyvevio.Render;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Cyvevio.App;

/// <summary>The Windows screen-saver host ("TallaRia.scr"): /s fills every
/// monitor, /p draws into the little preview window in the saver controls, /c
/// opens our settings. It stops at the first key, mouse move or click.</summary>
internal static class ScreenSaver
{
    /// <summary>The mode and the preview's parent window from the command line.
    /// With no arguments, a run as the ".scr" is read as "/c", the request to
    /// configure the saver: the installed app keeps "TallaRia.scr" as a hard
    /// link and detects the saver by it.</summary>
    public static (char Mode, nint Parent)? Parse(string[] args)
    {
        var runningAsScr = Path.GetExtension(Environment.ProcessPath ?? "")
            .Equals(".scr", StringComparison.OrdinalIgnoreCase);
        var arg = args.FirstOrDefault()?.Trim().ToLowerInvariant();
        // No arguments and not running as the ".scr" means this is not a saver launch at all, so
        // the caller gets null.
        if (arg == null) return runningAsScr ? ('c', 0) : null;
        // Only the first argument is checked; "/s", "-S" and "/p" all match after lower-casing,
        // and a lone "/" or an unknown letter gives null.
        if (arg.Length < 2 || (arg[0] != '/' && arg[0] != '-') ||
            arg[1] is not ('s' or 'c' or 'p')) return null;
        // The parent handle may come glued to the switch ("/p:1234" gives "1234" from index 3) or
        // as the next argument; anything unparsable becomes 0.
        var target = arg.Length > 3 ? arg[3..] : args.Length > 1 ? args[1] : "";
        return (arg[1], long.TryParse(target, out var h) ? (nint)h : 0);
    }

    private const int GWL_STYLE = -16;

    [DllImport("user32")] private static extern bool GetCursorPos(out POINT pt);
    [DllImport("user32")] private static extern int ShowCursor(bool show);
    [DllImport("user32")] private static extern bool GetClientRect(nint hwnd, out RECT r);
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }

    public static unsafe int Run(char mode, nint parent, Action<string> log)
    {
        if (mode == 'c')
        {
            // Configuring the saver reuses an open app instance if one answers; otherwise the
            // program is started from the app's own folder, since the ".scr" is a second name for
            // it placed in the data folder.
            if (!TrayIcon.SendToRunningInstance("show", "CyvevioEngine"))
                Process.Start(new ProcessStartInfo(Path.Combine(Settings.AppFolder, typeof(ScreenSaver).Assembly.GetName().Name + ".exe"),
                    "--open") { UseShellExecute = false });
            return 0;
        }
        PInvoke.SetProcessDpiAwarenessContext(
            Windows.Win32.UI.HiDpi.DPI_AWARENESS_CONTEXT.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
        DesktopThread.Log = log;
        WebWallpaper.Log = log;
        // The preview and the full saver keep separate WebView2 data folders, so the two can run
        // side by side without sharing one profile.
        WebContentHost.DataFolderName = mode == 'p' ? "WebView2-ScreenSaverPreview" : "WebView2-ScreenSaver";
        using var loop = new LoopSynchronizationContext();
        SynchronizationContext.SetSynchronizationContext(loop);
        var settings = Settings.Load();
        L.Use(settings.Language ?? "pt-BR");
        var library = new Library();
        library.Refresh();
        // The wallpaper to show: the screen saver's own choice, else the
        // pinned desktop wallpaper, else the current one, else the demo.
        // Premium is resolved up front, so a Free account never picks a
        // Premium wallpaper here.
        var candidates = new[] { settings.ScreenSaverId,
            settings.Assignments.Values.FirstOrDefault(),
            settings.CurrentId, "builtin.elec-pcb" };
        var premium = Premium.Open;
        if (!premium)
        {
            try
            {
                using var http = new System.Net.Http.HttpClient();
                premium = new Cyvevio.Core.Licensing.LicenseClient(http,
                    "https://invalid.invalid", Cyvevio.Platform.Security.MachineIdentity.DeviceId,
                    null, new Cyvevio.Platform.Security.LicenseStore(Settings.Folder, log)).IsPremium;
            }
            catch (Exception ex) { log($"screensaver: license: {ex.Message}"); }
        }
        var entry = candidates.OfType<string>().Select(library.Find)
            .FirstOrDefault(e => e != null && !settings.Quarantined.Contains(e.Id)
                && (premium || !Premium.IsPremiumWallpaper(e, library.BundledIds)));
        if (entry == null) { log("screensaver: nothing to show"); return 1; }
        // A preview with no parent handle falls back to full screen, the same as "/s".
        var screens = mode == 'p' && parent != 0 ? PreviewScreen(parent) : FullScreens();
        if (screens.Count == 0) return 1;

        // Messages queued before the windows exist are drained first, so they cannot count as
        // input that ends the saver.
        while (PInvoke.PeekMessage(out var drained, HWND.Null, 0, 0, PEEK_MESSAGE_REMOVE_TYPE.PM_REMOVE))
        {
            PInvoke.TranslateMessage(drained);
            PInvoke.DispatchMessage(drained);
        }
        // For the first 500 ms no key, click or cursor movement ends the saver.
        var armed = Stopwatch.StartNew();   // ignore the mouse click that launched us
        using var feed = new AudioFeed(settings.ReactToMusic, (float)settings.AudioSensitivity, log);
        var hostServices = new Services(feed, new NowPlaying(log), Stopwatch.StartNew());
        using var gpu = new Gpu();
        Content content;
        try
        {
            var wallpaper = Library.Load(entry);
            content = Content.Create(gpu, wallpaper,
                ConfigStore.Merge(wallpaper.Schema, settings.Configs.GetValueOrDefault(entry.Id)), log, hostServices);
        }
        catch (Exception ex) { log($"screensaver: {entry.Id}: {ex.Message}"); return 1; }
        content.Attach(screens);
        log($"screensaver: {(mode == 'p' ? "preview" : "running")} {entry.Id} on {screens.Count} screen(s)");
        if (mode == 's') ShowCursor(false);
        GetCursorPos(out var cursor0);
        var exiting = false;
        var turns = screens.Select(s =>
            new ScreenTurn(s, true, false, Math.Min(60, s.Monitor.RefreshHz))).ToList();
        while (!exiting)
        {
            while (PInvoke.PeekMessage(out var msg, HWND.Null, 0, 0, PEEK_MESSAGE_REMOVE_TYPE.PM_REMOVE))
            {
                if (msg.message == PInvoke.WM_QUIT) exiting = true;   // back to the session
                // The message ranges cover the keyboard messages (0x0100 to 0x0109) and the mouse
                // messages (0x0201 to 0x020E); only the "/s" mode stops on them, while the preview
                // keeps running under the user's input.
                if (mode == 's' && armed.ElapsedMilliseconds > 500 &&
                    msg.message is (>= 0x0100 and <= 0x0109) or (>= 0x0201 and <= 0x020E))
                    exiting = true;
                PInvoke.TranslateMessage(msg);
                PInvoke.DispatchMessage(msg);
            }
            // Cursor drift of up to 8 pixels on either axis is tolerated, so a slight shake of the
            // mouse does not end the saver.
            if (mode == 's' && GetCursorPos(out var now) &&
                (Math.Abs(now.X - cursor0.X) > 8 || Math.Abs(now.Y - cursor0.Y) > 8) &&
                armed.ElapsedMilliseconds > 500)
                exiting = true;
            // The preview ends once the settings dialog closes its window, because no quit message
            // arrives in that case.
            if (mode == 'p' && !PInvoke.IsWindow(new HWND(parent)))
                exiting = true;
            if (exiting) break;
            feed.Tick();
            try
            {
                // When Step draws nothing, the loop sleeps until input arrives or WakeMs runs out,
                // rather than spinning.
                if (!content.Step(turns))
                    PInvoke.MsgWaitForMultipleObjectsEx(default, (uint)content.WakeMs,
                        QUEUE_STATUS_FLAGS.QS_ALLINPUT,
                        MSG_WAIT_FOR_MULTIPLE_OBJECTS_EX_FLAGS.MWMO_INPUTAVAILABLE);
            }
            catch (DeviceLostException ex) { log($"screensaver: {ex.Message}"); break; }
        }
        content.Dispose();
        foreach (var s in screens) PInvoke.DestroyWindow(s.Window);
        // ShowCursor keeps a counter, so this call balances the single hide made at start in "/s"
        // mode.
        if (mode == 's') ShowCursor(true);
        return 0;
    }

    /// <summary>One full-screen window on each monitor.</summary>
    private static List<Screen> FullScreens()
    {
        var cls = WindowClass.Get("TallaRia.ScreenSaver", false, true);
        return Monitors.All().Select(m =>
        {
            var hwnd = cls.Create(WINDOW_EX_STYLE.WS_EX_TOPMOST | WINDOW_EX_STYLE.WS_EX_TOOLWINDOW,
                WINDOW_STYLE.WS_POPUP | WINDOW_STYLE.WS_VISIBLE,
                (int)m.Bounds.X, (int)m.Bounds.Y, (int)m.Bounds.Width, (int)m.Bounds.Height,
                "TallaRia", null);
            return new Screen(m, hwnd);
        }).ToList();
    }

    /// <summary>The built-in preview: a WS_CHILD window fills the control's own window.</summary>
    private static List<Screen> PreviewScreen(nint parent)
    {
        // A parent with an empty or unreadable client area yields no screen, and Run then returns
        // 1.
        if (!GetClientRect(parent, out var rc) || rc.Right <= 0 || rc.Bottom <= 0) return [];
        var cls = WindowClass.Get("TallaRia.ScreenSaverPreview", false, true);
        // The window is created as a popup, then turned into a visible child and reparented;
        // SWP_FRAMECHANGED makes the new style take effect.
        var hwnd = cls.Create(0, WINDOW_STYLE.WS_POPUP, 0, 0, rc.Right, rc.Bottom, "", null);
        Native.SetWindowLongPtr(hwnd, GWL_STYLE, (nint)(WINDOW_STYLE.WS_CHILD | WINDOW_STYLE.WS_VISIBLE));
        PInvoke.SetParent(hwnd, new HWND(parent));
        PInvoke.SetWindowPos(hwnd, HWND.Null, 0, 0, rc.Right, rc.Bottom,
            SET_WINDOW_POS_FLAGS.SWP_SHOWWINDOW | SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE |
            SET_WINDOW_POS_FLAGS.SWP_FRAMECHANGED | SET_WINDOW_POS_FLAGS.SWP_NOZORDER);
        var monitor = new DisplayMonitor("preview",
            new Rect(0, 0, rc.Right, rc.Bottom),
            new Rect(0, 0, rc.Right, rc.Bottom), false, 30);
        return [new Screen(monitor, hwnd)];
    }
}
