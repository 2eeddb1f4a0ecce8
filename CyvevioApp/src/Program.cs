/*
 * Starts the tray application that runs wallpapers behind the desktop. It first handles one-shot
 * command-line modes: desktop menu registration, removal and the screensaver. A named mutex then
 * keeps a single instance, and a second start forwards its request to the first and exits. The
 * owning instance builds settings, library, engine, premium, UI bridge, updater and tray, and
 * wires their events. All of them share one quit flag. A single-threaded loop drains window
 * messages, then ticks each component until that flag is set.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Cyvevio.App;
using Cyvevio.App.UI;
using Cyvevio.Platform;
using Cyvevio.Platform.Desktop;
using Cyvevio.Platform.Shell;
using Cyvevio.Render;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.HiDpi;
using Windows.Win32.UI.WindowsAndMessaging;

static class Program
{
    /// <summary>Tray menu commands.</summary>
    const int Open = 1, NextWallpapers = 2, QuitApp = 3, RestartForUpdate = 4;

    [DllImport("user32", EntryPoint = "GetCursorPos")]
    static extern bool GetCursorPos(out CursorPoint p);

    /// <summary>
    /// Matches the Win32 POINT layout, two 32-bit ints in X, Y order, because it is marshalled as
    /// GetCursorPos's out parameter.
    /// </summary>
    struct CursorPoint
    {
        public int X;
        public int Y;
    }

    [STAThread]
    static void Main(string[] args)
    {
        UiDev.Parse(args);
        var uiOnly = UiDev.UiOnly;
        // Everything the settings load and log below hits the same data folder the page then renders
        if (UiDev.DataDir is { } folder) Settings.UseFolder(folder);

        // These modes run before the mutex and the update hooks, so they work while another
        // instance is running and exit without starting anything else.
        if (args.Contains("--register-desktop-menu"))
        {
            L.Use(Settings.Load().Language ?? "pt-BR");
            DesktopMenu.Register(L.S("win.desktopMenu.next"), L.S("win.desktopMenu.previous"));
            return;
        }
        if (args.Contains("--unregister-desktop-menu"))
        {
            DesktopMenu.Unregister();
            return;
        }
        if (!uiOnly) Updater.RunHooks();
        // Screensaver mode runs on its own, with its own log, and exits when done
        if (ScreenSaver.Parse(args) is { } ss)
        {
            Directory.CreateDirectory(Settings.Folder);
            StreamWriter? saverLog = null;
            try
            {
                var path = Path.Combine(Settings.Folder, "screensaver.log");
                // An existing log over 1,048,576 bytes is truncated when it is opened, otherwise
                // it is appended to. A 2 MB log restarts empty and a 500 KB log keeps growing.
                var mode = File.Exists(path) && new FileInfo(path).Length > 1024 * 1024 ? FileMode.Create : FileMode.Append;
                // If opening fails, saverLog stays null and the callback below silently drops
                // every line.
                saverLog = new StreamWriter(new FileStream(path, mode, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            Environment.Exit(ScreenSaver.Run(ss.Item1, ss.Item2, s =>
            {
                if (saverLog is null) return;
                // Each line carries the process id, which tells apart processes writing the same
                // file under the shared open mode.
                lock (saverLog) try { saverLog.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{Environment.ProcessId}] {s}"); }
                catch (IOException) { }
            }));
            return;
        }
        // The first argument DeepLink.Is accepts becomes the deep link. The first one that is
        // neither a "--" switch nor a deep link is treated as a file to import.
        var deepLink = args.FirstOrDefault(DeepLink.Is);
        var importPath = args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal) && !DeepLink.Is(a));
        if (uiOnly) TrayIcon.ClassSuffix = ".UiOnly";
        // In UI-only mode the tip prefix, and from it the mutex name, take the first 12 hex digits
        // of SHA-256 over the lowercased data folder. Runs on different folders therefore neither
        // collide with each other nor with the normal instance.
        var tipPrefix = uiOnly ? "CyvevioEngine UI " + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Settings.Folder.ToLowerInvariant()))).Substring(0, 12) : "CyvevioEngine";
        // --next wins when both --next and --previous are given.
        int step = args.Contains("--next") ? 1 : args.Contains("--previous") ? -1 : 0;

        // A second start hands its request to the running instance and exits
        using var mutex = new Mutex(true, uiOnly ? @"Local\" + tipPrefix.Replace(' ', '.') : @"Local\CyvevioEngine.App", out var owner);
        if (!owner)
        {
            // Priority is step, then deep link, then import, then plain show. GetFullPath resolves
            // the import against this process's current directory, so the running instance
            // receives an absolute path.
            TrayIcon.SendToRunningInstance(step != 0 ? StepMessage(step) : deepLink is not null ? "deeplink" : importPath is null ? "show" : "import:" + Path.GetFullPath(importPath), tipPrefix);
            return;
        }

        // Set before the tray and engine create anything, so window and cursor coordinates are
        // per-monitor physical pixels.
        PInvoke.SetProcessDpiAwarenessContext(DPI_AWARENESS_CONTEXT.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
        using var loop = new LoopSynchronizationContext();
        SynchronizationContext.SetSynchronizationContext(loop);
        Directory.CreateDirectory(Settings.Folder);
        var logPath = Path.Combine(Settings.Folder, "cyvevio.log");
        // The last run's log replaces cyvevio.previous.log, so two runs of history are kept.
        if (File.Exists(logPath)) File.Move(logPath, Path.Combine(Settings.Folder, "cyvevio.previous.log"), true);
        using var logFile = new StreamWriter(new FileStream(logPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        var started = Stopwatch.StartNew();
        // CPU time per child process id at the last status report. A child first seen in a report
        // counts from zero.
        var lastChildCpu = new Dictionary<int, TimeSpan>();

        // The lock serializes writes, because the same writer is shared by the unhandled-exception
        // handler, DesktopThread, WebWallpaper, the library, engine and other components.
        void Log(string s) { lock (logFile) logFile.WriteLine($"{DateTime.Now:HH:mm:ss.fff} +{started.Elapsed.TotalSeconds:F1}s {s}"); }
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log("UNHANDLED: " + e.ExceptionObject);
        DesktopThread.Log = Log;
        WebWallpaper.Log = Log;

        var version = (typeof(Program).Assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
            .FirstOrDefault() as AssemblyInformationalVersionAttribute)?.InformationalVersion
            ?? typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        // Drops build metadata, so "1.4.0+abc" becomes "1.4.0".
        var bare = version.Split('+')[0];
        Log($"CyvevioEngine {bare} os={Environment.OSVersion.Version} arch={RuntimeInformation.ProcessArchitecture} args={string.Join(' ', args)}");

        var settings = Settings.Load();
        if (settings.LoadProblem is { } problem) Log("settings: " + problem);
        // A missing language is fixed to pt-BR and saved at once, so later starts already find it
        // set.
        if (settings.Language is null) { settings.Language = "pt-BR"; settings.Save(); }
        L.Use(settings.Language);
        if (!uiOnly)
        {
            Startup.Refresh();
            if (ScreenSaverSetup.Enabled) try { ScreenSaverSetup.Refresh(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log($"screensaver link: {ex.Message}"); }
            try { FileAssociation.Register(); } catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { Log($"file association: {ex.Message}"); }
            try { DeepLink.Register(); } catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { Log($"deep link: {ex.Message}"); }
        }
        else Log($"UI-only: data {Settings.Folder}, page {UiDev.Page ?? "home"}");

        var library = new Library(); library.Log += Log;
        library.Refresh();
        Log("library: " + library.All.Count + " wallpapers");
        // Once set, the value is never null again, so this initialisation runs once per data
        // folder.
        if (settings.AddedBuiltIns is null)
        {
            // An install that already went through the welcome counts the bundled wallpapers as added
            settings.AddedBuiltIns = settings.WelcomeShown ? new(library.BundledIds) : [];
            settings.Save();
        }

        using var tray = new TrayIcon(Path.Combine(Settings.AppFolder, "app.ico"), L.S("menu.app"), tipPrefix);
        Log("tray: added=" + tray.Added + " icon=" + tray.IconLoaded);
        using var feed = new AudioFeed(settings.ReactToMusic, (float)settings.AudioSensitivity, Log);
        // The first argument is a predicate matching the tray's own window and any window of class
        // CyvevioEngine.Thumb.
        using var engine = new Engine(h => h == new HWND(tray.Handle) || Native.ClassName(h) == "CyvevioEngine.Thumb", new Services(feed, new NowPlaying(Log), Stopwatch.StartNew()));
        engine.Log += Log;
        Log("adapter: " + engine.AdapterName + "; WebView2 " + (WebWallpaper.RuntimeVersion() ?? "missing"));
        engine.Battery = settings.Battery;
        engine.SetFrozen(settings.Frozen);
        // Test switch: simulate a device loss so the recovery can be exercised
        if (args.FirstOrDefault(a => a.StartsWith("--test-device-lost=", StringComparison.Ordinal)) is { } lost)
            engine.SimulateDeviceLoss(int.Parse(lost[(lost.IndexOf('=') + 1)..]), TimeSpan.FromSeconds(15));
        engine.Messages.ExplorerRestarted += () => Log("explorer restarted");
        // The tray tip is rebuilt on each directive change, and again when the language changes.
        engine.DirectiveChanged += d => { Log($"directive: {d} — {engine.StatusText()}"); tray.SetTip(L.S("menu.app") + ": " + engine.StatusText()); };
        using var premium = new Premium(settings, Log);
        // Bundled ids are compared case-insensitively.
        premium.Catalog.Bundled = new HashSet<string>(library.BundledByStem.Keys, StringComparer.OrdinalIgnoreCase);
        var app = new AppController(settings, library, engine, feed, premium, Log);
        app.Notice += tray.Notify;
        app.LanguageChanged += () => tray.SetTip(L.S("menu.app") + ": " + engine.StatusText());
        app.RefreshDesktopMenu();
        var thumbs = new Thumbnails(() => engine.Gpu, Log);
        var match = new DesktopMatch(app, thumbs, Log);
        if (!uiOnly) match.Recover();
        var ui = new UiBridge(app, thumbs, match, loop, bare, Log);
        var updater = new Updater(settings, Log);
        updater.UpdateReady += v => tray.Notify(L.F("menu.updateAvailable", v), L.S("win.update.restart.help"));
        var quit = false;
        // The quit flag is set by the UI, the tray Quit command and WM_QUIT, and the loop checks
        // it on every pass.
        ui.QuitApp = () => quit = true;
        ui.Updater = updater;
        tray.BuildMenu = () =>
        {
            // The restart item appears only once the updater reports a ready version. It is
            // rebuilt each time TrayIcon calls BuildMenu, so it follows the current ReadyVersion.
            var updateMenu = updater.ReadyVersion is { } ready ? new[] { new MenuItem(L.F("win.update.restart", ready), RestartForUpdate) } : [];
            return
            [
                new(L.S("menu.open"), Open),
                new(L.S("store.menu.next"), NextWallpapers),
                MenuItem.Separator,
                .. updateMenu,
                new(L.S("menu.quit"), QuitApp),
            ];
        };
        tray.Command += c =>
        {
            if (c == Open) ui.Open();
            else if (c == NextWallpapers) app.Next(1);
            else if (c == QuitApp) quit = true;
            else if (c == RestartForUpdate) updater.RestartToUpdate();
        };
        // When the icon rectangle cannot be read, ToggleTray receives null.
        tray.Clicked += () => ui.ToggleTray(tray.IconRect() is (var x, var y, var width, var height) ? new Windows.Graphics.RectInt32(x, y, width, height) : null);
        tray.MessageFromOtherInstance += message =>
        {
            Log("from another instance: " + message);
            // These formats mirror what the second-start branch sends: "import:<path>",
            // "deeplink", "step:…" or "show". Anything unrecognised opens the UI.
            if (message.StartsWith("import:", StringComparison.Ordinal)) app.Import(message["import:".Length..]);
            else if (message == "deeplink") { premium.CheckNow(); ui.Open(); }
            // A step that carries the cursor position goes to the monitor under it
            else if (ParseStep(message) is (var direction, var point) && direction != 0)
                app.Step(direction, point is (var x, var y) && app.DeviceAt(x, y) is { } at ? new[] { at } : null);
            else ui.Open();
        };
        premium.Start();
        if (importPath is not null) app.Import(Path.GetFullPath(importPath));
        // A start through a deep link checks the purchases right away
        if (deepLink is not null) premium.CheckNow();
        if (uiOnly)
        {
            if (UiDev.Import.Count > 0) app.ImportImages(UiDev.Import);
            ui.Open();
        }
        else if (settings.OnboardingVersion < 3)
        {
            if (!settings.WelcomeShown)
                tray.Notify(L.S("win.firstRun.title"), L.S("win.firstRun.text"));
            ui.OpenWelcome();
        }
        else if (args.Contains("--open")) ui.Open();

        var proc = Process.GetCurrentProcess();
        var lastCpu = proc.TotalProcessorTime;
        // The first status report comes 60 s after start.
        var lastReport = started.Elapsed + TimeSpan.FromSeconds(60);
        LoopWatch.Start(Log);
        var stall = args.FirstOrDefault(a => a.StartsWith("--test-stall=", StringComparison.Ordinal));
        var stallSeconds = stall is null ? 0 : int.Parse(stall[(stall.IndexOf('=') + 1)..]);
        while (!quit)
        {
            // The test stall fires once, 15 s after start, and blocks the loop thread. The beat
            // before the sleep names the stall for LoopWatch.
            if (stallSeconds > 0 && started.Elapsed >= TimeSpan.FromSeconds(15)) { Log($"test stall: {stallSeconds} s"); LoopWatch.Beat("test stall"); Thread.Sleep(stallSeconds * 1000); stallSeconds = 0; }
            // Once a minute: frame rate, CPU and memory of this process and of its child processes
            if (started.Elapsed >= lastReport)
            {
                proc.Refresh();
                // Percent of all cores over the nominal 60 s window: 6 s of CPU on 4 cores gives 6
                // / 60 / 4 × 100 = 2.5%.
                var cpu = (proc.TotalProcessorTime - lastCpu).TotalSeconds / 60 / Environment.ProcessorCount * 100;
                lastCpu = proc.TotalProcessorTime;
                var (now, memory) = ProcessTree.Sample(ProcessTree.Descendants(Environment.ProcessId));
                // Same formula summed over child processes. Replacing lastChildCpu with this
                // sample drops processes that have exited.
                var childCpu = now.Sum(kv => (kv.Value - lastChildCpu.GetValueOrDefault(kv.Key)).TotalSeconds) / 60 / Environment.ProcessorCount * 100;
                lastChildCpu = now;
                var backends = string.Join(", ", engine.Screens.Select(s => s.Monitor.Device + "=" + (engine.On(s.Monitor.Device)?.Id ?? "none")));
                // The frame count divided by 60 gives the average fps for the reporting window.
                Log($"status: {backends} {engine.Directive} avg {engine.TakeFrameCount() / 60d:F1} fps, cpu {cpu:F1}%, mem {proc.WorkingSet64 / 1024 / 1024} MB, web {now.Count} proc cpu {childCpu:F1}% mem {memory / 1024 / 1024} MB — {engine.StatusText()}");
                lastReport = started.Elapsed + TimeSpan.FromSeconds(60);
            }
            // Messages first: timers, window events and cross-thread posts can't wait behind desktop or update work
            LoopWatch.Beat("messages");
            // PM_REMOVE drains every queued message for this thread before any tick runs. WM_QUIT
            // ends the loop.
            while (PInvoke.PeekMessage(out var msg, HWND.Null, 0, 0, PEEK_MESSAGE_REMOVE_TYPE.PM_REMOVE))
            {
                if (msg.message == PInvoke.WM_QUIT) { quit = true; break; }
                unsafe { PInvoke.TranslateMessage(&msg); PInvoke.DispatchMessage(&msg); }
            }
            // Leaves before ticking, so no component runs after a quit request.
            if (quit) break;
            try
            {
                LoopWatch.Beat("settings and thumbnails");
                settings.FlushIfDue();
                thumbs.Pump();
                // UI-only: no desktop match, no updater and no engine underneath the page
                if (uiOnly) { app.Tick(); Thread.Sleep(8); continue; }
                LoopWatch.Beat("desktop picture");
                match.Tick();
                LoopWatch.Beat("updater");
                updater.Tick();
                LoopWatch.Beat("app");
                app.Tick();
                LoopWatch.Beat("engine");
                engine.Step();
            }
            catch (Exception ex) { Log("loop: " + ex); Thread.Sleep(100); }
        }

        // The desktop pictures recorded in DesktopOriginals are restored before settings are
        // saved.
        if (!uiOnly && settings.DesktopOriginals.Count > 0) DesktopMatch.Restore(settings);
        settings.Save();
        ui.Shutdown();
        Log("quit");
    }

    /// <summary>The message a second start sends for --next/--previous, with the cursor position when it can be read.</summary>
    static string StepMessage(int step)
    {
        // This runs in the second instance and sets the same DPI context as the running one, so
        // the cursor position reaches it in the same pixel space.
        PInvoke.SetProcessDpiAwarenessContext(DPI_AWARENESS_CONTEXT.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
        // The format "+0;-0" writes "step:+1" or "step:-1". With a cursor reading it becomes, for
        // example, "step:+1@100,200".
        if (!GetCursorPos(out var cursor)) return $"step:{step:+0;-0}";
        return $"step:{step:+0;-0}@{cursor.X},{cursor.Y}";
    }

    static (int direction, (int x, int y)? point)? ParseStep(string msg)
    {
        if (!msg.StartsWith("step:", StringComparison.Ordinal)) return null;
        // Splits only at the first '@', leaving the coordinates whole.
        var parts = msg["step:".Length..].Split('@', 2);
        // A missing number, a non-number or a zero step yields null, which sends the caller to
        // open the UI instead.
        if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var step) || step == 0) return null;
        (int x, int y)? point = null;
        // Malformed coordinates drop only the point and keep the direction. Negative values, as on
        // monitors left of the primary, parse normally.
        if (parts.Length == 2 && parts[1].Split(',') is [var xs, var ys] && int.TryParse(xs, out var x) && int.TryParse(ys, out var y))
            point = (x, y);
        // Math.Sign clamps larger steps, so "+5" still moves by one.
        return (Math.Sign(step), point);
    }
}
