using System.Drawing;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Cyvevio.Core.Web;
using Microsoft.Web.WebView2.Core;

namespace Cyvevio.Render;

/// <summary>
/// An HTML wallpaper: a WebView2 view hosted as a child of the desktop window, filling it.
///
/// Views share one WebView2 environment per graphics adapter, and each view runs in its own
/// in-private profile, so two monitors showing web content don't share storage or state.
///
/// Hard rules (v1): no network beyond what <see cref="WebPolicy"/> allows,
/// no popups, no navigation away, no dev tools, no downloads, permissions denied.
/// </summary>
public sealed class WebWallpaper : IDisposable
{
    readonly CoreWebView2Controller _controller;
    readonly CoreWebView2 _web;
    readonly WebContent _content;
    readonly IReadOnlyList<string> _hosts;
    readonly string _csp;
    readonly Action<string> _log;
    readonly Stopwatch _clock = Stopwatch.StartNew();
    // One environment per adapter. Keyed by LUID, with zero standing for "whatever the browser picks".
    static readonly Dictionary<long, Task<CoreWebView2Environment>> _environments = new();

    bool _loaded;
    bool _paused;
    bool _frozen;
    bool _suspended;
    bool _disposed;
    string? _lastNowPlaying;
    int _fps;
    // The delayed hide a pause schedules; cancelled when the pause is countermanded.
    CancellationTokenSource? _pendingHide;
    // The most recently disposed view, hidden and suspended until it is closed.
    static WebWallpaper? _parked;
    // How long a freeze issued before load waits for the page to settle before holding it.
    static readonly TimeSpan FreezeSettle = TimeSpan.FromSeconds(1.5);
    // How long to wait before really hiding the view. A pause that's countermanded within this window -
    // a fullscreen window chasing foreground and back - shouldn't cost a suspend and a resume.
    static readonly TimeSpan HideGrace = TimeSpan.FromSeconds(0.75);
    static readonly TimeSpan ParkFor = TimeSpan.FromSeconds(30);
    public static Action<string>? Log { get; set; }

    WebWallpaper(CoreWebView2Controller controller, WebContent content, int fps, bool paused, Action<string>? log)
    {
        _controller = controller;
        _web = controller.CoreWebView2;
        _content = content;
        _hosts = WebPolicy.Hosts(content.Allowlist);
        _csp = WebPolicy.ContentSecurityPolicy(_hosts);
        _fps = fps;
        _paused = paused;
        _log = log!;
    }

    static Task<CoreWebView2Environment> Environment(string dataFolder, long? adapterLuid)
    {
        // A null LUID and a zero LUID share the same cache slot, and so the same browser.
        var key = adapterLuid ?? 0;
        if (_environments.TryGetValue(key, out var existing) && !existing.IsFaulted && !existing.IsCanceled) return existing;

        var args = "--force-webrtc-ip-handling-policy=disable_non_proxied_udp "
                 + "--disable-features=WebRtcHideLocalIpsWithMdns";
        if (adapterLuid is { } luid)
        {
            // Pin the browser to the requested GPU, with its own data folder.
            args += $" --use-adapter-luid={luid >> 32},{luid & 0xffff_ffffu}";
            dataFolder += "-" + luid.ToString("X16");
        }

        // The task itself is cached, not its result, so callers that arrive while the browser is
        // still starting await the same startup instead of launching a second one.
        return _environments[key] = CreateEnvironmentAsync(dataFolder, args, adapterLuid is { } l ? $"adapter {l:X}" : "default adapter");
    }

    static async Task<CoreWebView2Environment> CreateEnvironmentAsync(string dataFolder, string args, string label)
    {
        var clock = Stopwatch.StartNew();
        var env = await CoreWebView2Environment.CreateAsync(
            browserExecutableFolder: null,
            userDataFolder: dataFolder,
            options: new CoreWebView2EnvironmentOptions
            {
                AdditionalBrowserArguments = args,
                AllowSingleSignOnUsingOSPrimaryAccount = false,
            });
        Log?.Invoke($"web: browser on {label} started in {clock.ElapsedMilliseconds} ms");

        // Log browser and GPU processes as they come and go, keyed by process id.
        var known = new Dictionary<int, CoreWebView2ProcessKind>();
        void Report()
        {
            Dictionary<int, CoreWebView2ProcessKind> now;
            // Process enumeration can throw while the browser is starting or exiting; that report
            // is skipped, and the next change event tries again.
            try { now = env.GetProcessInfos().ToDictionary(p => p.ProcessId, p => p.Kind); }
            catch (Exception e) when (e is InvalidOperationException or COMException) { return; }
            foreach (var (id, kind) in now)
            {
                if (known.ContainsKey(id) || !IsBrowserProcess(kind)) continue;
                Log?.Invoke($"web: {label} {kind} process {id} started at {clock.Elapsed.TotalSeconds:F1}s");
            }
            foreach (var (id, kind) in known)
            {
                if (now.ContainsKey(id) || !IsBrowserProcess(kind)) continue;
                Log?.Invoke($"web: {label} {kind} process {id} gone at {clock.Elapsed.TotalSeconds:F1}s");
            }
            // Replacing the whole snapshot means a process id that is reused later is reported as
            // new again.
            known = now;
        }
        env.ProcessInfosChanged += (_, _) => Report();
        env.BrowserProcessExited += (_, e) => Log?.Invoke($"web: {label} browser exited ({e.BrowserProcessExitKind})");
        Report();
        return env;
    }

    /// The browser's version, or null when the WebView2 runtime isn't installed. Cheap - no browser
    /// process starts - so it's safe to call once to explain a failure rather than a hundred times.
    public static string? RuntimeVersion()
    {
        try { return CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch (WebView2RuntimeNotFoundException) { return null; }
    }

    // Only the browser and GPU processes are reported.
    static bool IsBrowserProcess(CoreWebView2ProcessKind k) =>
        k is CoreWebView2ProcessKind.Browser or CoreWebView2ProcessKind.Gpu;

    /// <summary>
    /// Create a web wallpaper parented to a desktop window.
    /// </summary>
    public static async Task<WebWallpaper> CreateAsync(
        IntPtr parent, int width, int height, WebContent content, int fps, bool paused,
        string dataFolder, Action<string>? log, long? adapterLuid = null)
    {
        var clock = Stopwatch.StartNew();
        var env = await Environment(dataFolder, adapterLuid);
        var envMs = clock.ElapsedMilliseconds;

        var options = env.CreateCoreWebView2ControllerOptions();
        // Private mode keeps two monitors rendering the same page from sharing cache and local storage.
        options.IsInPrivateModeEnabled = true;
        // A fresh profile per view, so each view keeps its own storage.
        options.ProfileName = "w" + Guid.NewGuid().ToString("N")[..12];

        var controller = await env.CreateCoreWebView2ControllerAsync(parent, options);
        var controllerMs = clock.ElapsedMilliseconds;
        // A new view replaces any parked one; close it now rather than keep both alive.
        _parked?.CloseParked();

        var wallpaper = new WebWallpaper(controller, content, fps, paused, log);
        await wallpaper.InitAsync(env, width, height);
        log!($"web: environment {envMs} ms, view {controllerMs - envMs} ms, setup {clock.ElapsedMilliseconds - controllerMs} ms");
        return wallpaper;
    }

    async Task InitAsync(CoreWebView2Environment env, int width, int height)
    {
        _controller.DefaultBackgroundColor = Color.Black;
        _controller.Bounds = new Rectangle(0, 0, width, height);
        _controller.IsVisible = true;

        var settings = _web.Settings;
        settings.AreDevToolsEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreDefaultScriptDialogsEnabled = false;
        settings.AreHostObjectsAllowed = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.IsPinchZoomEnabled = false;
        settings.IsSwipeNavigationEnabled = false;
        // A wallpaper is the user's machine; it gets no memory of where it has been.
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsBuiltInErrorPageEnabled = false;
        // Lets the page report render errors to the host. It cannot be used to exfiltrate: the bridge
        // that matters is AreHostObjectsAllowed, which stays off.
        settings.IsWebMessageEnabled = true;

        // Every request of every kind passes through OnRequest, so nothing loads without being
        // classified.
        _web.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        _web.WebResourceRequested += (_, e) => OnRequest(env, e);
        _web.NavigationStarting += (_, e) =>
        {
            // The one navigation we allow is within the content origin itself.
            if (!e.Uri.StartsWith("https://wallpaper.invalid/", StringComparison.Ordinal))
            {
                e.Cancel = true;
                _log("web: blocked navigation to " + Short(e.Uri));
            }
        };
        // Frames can embed remote URLs just like the top page. NavigationStarting covers only the
        // top frame, so subframes need their own check - otherwise a package could quietly frame the web.
        _web.FrameNavigationStarting += (_, e) =>
        {
            // The empty host list means a frame can load only package files or blobs, even from
            // hosts that resource requests allow.
            if (WebPolicy.Classify(e.Uri, []) is not (WebPolicy.Decision.ServePackage or WebPolicy.Decision.Allow))
            {
                e.Cancel = true;
                _log("web: blocked frame " + Short(e.Uri));
            }
        };
        _web.NewWindowRequested += (_, e) => { e.Handled = true; _log("web: blocked popup " + Short(e.Uri)); };
        _web.PermissionRequested += (_, e) =>
        {
            e.State = CoreWebView2PermissionState.Deny;
            e.Handled = true;
        };
        _web.DownloadStarting += (_, e) => { e.Cancel = true; e.Handled = true; };
        _web.WebMessageReceived += (_, e) =>
        {
            try { _log("web console: " + Short(e.TryGetWebMessageAsString(), 500)); }
            catch (ArgumentException) { }
        };
        _web.NavigationCompleted += (_, e) => OnLoaded(e.IsSuccess, e.WebErrorStatus);
        // The content can die without telling anyone why - the process exits, the window goes black,
        // and by then the diagnostic has scrolled away. This is the only thing that catches it.
        _web.ProcessFailed += (_, e) => _log($"web: process failed ({e.ProcessFailedKind}, {e.Reason})");

        // Config and pacing must exist before any page script runs.
        await _web.AddScriptToExecuteOnDocumentCreatedAsync(WebPolicy.ConfigInjection(_content.ConfigJson));
        // Pacing starts from the fps and pause state at setup time; later changes reach the page
        // through PushPacing.
        await _web.AddScriptToExecuteOnDocumentCreatedAsync(WebPolicy.FramePacingScript(_fps, _paused));
        // The page pauses and resumes its own media when asked.
        await _web.AddScriptToExecuteOnDocumentCreatedAsync(
            "(() => {\n"
            + "  let held = [];\n"
            + "  window.__lwMedia = (suspend) => {\n"
            + "    if (suspend) {\n"
            + "      held = Array.from(document.querySelectorAll('video,audio')).filter(m => !m.paused);\n"
            + "      held.forEach(m => m.pause());\n"
            + "    } else {\n"
            + "      held.forEach(m => { try { m.play(); } catch {} });\n"
            + "      held = [];\n"
            + "    }\n"
            + "  };\n"
            + "})();");

        // Forward page errors. The wallpaper must not need devtools to be diagnosable.
        await _web.AddScriptToExecuteOnDocumentCreatedAsync(
            "(() => {\n"
            + "  const post = (level, args) => {\n"
            + "    try {\n"
            + "      const text = Array.from(args).map(a => {\n"
            + "        if (a && a.stack) return a.stack;\n"
            + "        if (a instanceof Error) return a.name + ': ' + a.message;\n"
            + "        try { return JSON.stringify(a); } catch { return String(a); }\n"
            + "      }).join(' ');\n"
            + "      window.chrome?.webview?.postMessage(level + ' ' + text);\n"
            + "    } catch {}\n"
            + "  };\n"
            + "  const origError = console.error, origWarn = console.warn;\n"
            + "  console.error = (...a) => { post('error', a); origError.apply(console, a); };\n"
            + "  console.warn  = (...a) => { post('warn',  a); origWarn.apply(console, a);  };\n"
            + "  addEventListener('error', e => post('error', [e.message + ' @ ' + (e.filename||'?') + ':' + (e.lineno||'?')]));\n"
            + "  addEventListener('unhandledrejection', e => post('error', ['unhandled rejection: ' + (e.reason?.message || e.reason)]));\n"
            + "})();");

        // Each path segment is escaped, and then the escaped slashes are restored so folders in
        // the entry name stay folders.
        _web.Navigate("https://wallpaper.invalid/" + Uri.EscapeDataString(_content.EntryName).Replace("%2F", "/"));
    }

    void OnRequest(CoreWebView2Environment env, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var uri = e.Request.Uri;
        switch (WebPolicy.Classify(uri, _hosts))
        {
            case WebPolicy.Decision.ServePackage:
                var path = WebPolicy.PackagePath(uri, _content.EntryName);
                // A path the policy rejects is handled the same way as a missing file: a 404 with
                // the policy headers.
                byte[]? bytes = path is null ? null : _content.Read(path);

                // The policy travels with every response, not just the document.
                string headers = $"Content-Security-Policy: {_csp}\r\n"
                               + "Cache-Control: no-store\r\n"
                               + "X-Content-Type-Options: nosniff";

                if (bytes is null)
                {
                    _log($"web: 404 {Short(uri)} (path {path ?? "invalid"})");
                    e.Response = env.CreateWebResourceResponse(null, 404, "Not Found", headers);
                }
                else
                {
                    // Each response gets its own read-only stream over the package bytes.
                    var response = new MemoryStream(bytes, writable: false);
                    e.Response = env.CreateWebResourceResponse(response, 200, "OK",
                        $"Content-Type: {WebPolicy.Mime(path!)}\r\n{headers}");
                }
                break;

            // No response is set, so the browser serves blob requests itself.
            case WebPolicy.Decision.Allow:
                // Left to the browser.
                break;

            default:
                // The 403 carries no CSP header, but it has no body to apply a policy to.
                e.Response = env.CreateWebResourceResponse(null, 403, "Blocked",
                    "");
                _log("web: blocked request " + Short(uri));
                break;
        }
    }

    void OnLoaded(bool ok, CoreWebView2WebErrorStatus status)
    {
        // Navigation callbacks can arrive after Dispose has parked or closed the controller.
        if (_disposed) return;   // a late callback must never reference a released control

        if (!ok) _log($"web: page failed to load ({status})");
        PushPacing();

        // A reloaded page starts without the current song; send it again.
        if (_lastNowPlaying is { } json) _web.ExecuteScriptAsync(WebPolicy.NowPlayingUpdate(json));

        // A freeze requested before the first load is applied once the page has drawn and settled.
        if (!_loaded)
        {
            _loaded = true;
            _log($"web: loaded in {_clock.ElapsedMilliseconds} ms");
            // The returned task is not awaited; the delay lets the first frames draw before pacing
            // stops them.
            if (_frozen) FreezeAfterSettleAsync();
        }
    }

    async Task FreezeAfterSettleAsync()
    {
        await Task.Delay(FreezeSettle);
        if (_frozen && !_disposed) Freeze();
    }

    public bool Loaded => _loaded;

    /// <summary>Let the page render again, at the given rate.</summary>
    public void Resume(int fps)
    {
        _fps = fps;
        _frozen = false;
        CancelHide();
        if (_suspended) { _web.Resume(); _suspended = false; }
        _controller.IsVisible = true;
        // This mirrors Pause and Freeze: media is replayed only if it was held, and
        // __lwMedia(false) clears the held list.
        if (_paused) _web.ExecuteScriptAsync("window.__lwMedia&&window.__lwMedia(false)");
        _paused = false;
        PushPacing();
    }

    /// <summary>Request a pause. The view stays as it is for a moment - if resume arrives soon, no work
    /// was wasted on suspending - and is genuinely suspended once that window closes.</summary>
    public void Pause()
    {
        // Redundant calls are common - focus, expose and the global switch each ask independently -
        // and each one would otherwise cost an ExecuteScriptAsync round trip.
        if (_paused && !_frozen) return;
        _frozen = false;
        if (!_paused) _web.ExecuteScriptAsync("window.__lwMedia&&window.__lwMedia(true)");
        _paused = true;
        PushPacing();
        CancelHide();
        // Each pause gets its own token, so a later Resume, Freeze or Pause cancels only the hide
        // still pending and never a finished one.
        var cts = _pendingHide = new CancellationTokenSource();
        _ = HideLaterAsync(cts.Token);
    }

    async Task HideLaterAsync(CancellationToken token)
    {
        try { await Task.Delay(HideGrace, token); } catch (TaskCanceledException) { return; }
        // The flags are read again after the delay because Resume or Freeze may have run in the
        // meantime without the cancellation reaching this await.
        if (_disposed || !_paused || _frozen) return;

        _controller.IsVisible = false;
        // Success is recorded only when the browser agrees to suspend, so Resume and Freeze call
        // Resume only for a view that really was suspended.
        try { _suspended = await _web.TrySuspendAsync(); }
        catch (InvalidOperationException) { }   // freeze/resume raced past us - the next cycle corrects it
        _log("web: hidden" + (_suspended ? " and suspended" : " (suspend refused)"));
    }

    /// <summary>Stop the page changing pixels while keeping the current frame on screen.</summary>
    public void Freeze()
    {
        _frozen = true;
        CancelHide();
        // A frozen view must stay on screen, so any earlier suspend is undone first; the still
        // frame comes from pacing, not from suspending the process.
        if (_suspended) { _web.Resume(); _suspended = false; }
        _controller.IsVisible = true;   // frozen means displayed
        // _frozen is already set, so OnLoaded sees it and calls FreezeAfterSettleAsync, which
        // freezes only if no Resume has cleared the flag during the delay.
        if (!_loaded) return;   // nothing to freeze yet; OnLoaded re-issues when the page exists
        // Media is held only on the transition into pause; calling __lwMedia(true) again would
        // replace the held list with an empty one and lose what to replay.
        if (!_paused) _web.ExecuteScriptAsync("window.__lwMedia&&window.__lwMedia(true)");
        _paused = true;
        PushPacing();
    }

    /// <summary>Change frame rate without changing pause state.</summary>
    public void SetFrameRate(int fps)
    {
        // Only a real change costs a script round trip.
        if (fps == _fps) return;
        _fps = fps;
        PushPacing();
    }

    /// <summary>The page's playing-song summary. Remembered so a reloaded page gets it again.</summary>
    public void NowPlaying(string json) { _lastNowPlaying = json; if (_loaded) _web.ExecuteScriptAsync(WebPolicy.NowPlayingUpdate(json)); }

    /// <summary>Replace the parameter dictionary the content sees.</summary>
    public void ApplyConfig(string configJson) => _web.ExecuteScriptAsync(WebPolicy.ConfigUpdate(configJson));

    /// <summary>The pointer over the desktop, in physical pixels, passed to the page divided by the
    /// view's rasterization scale.</summary>
    public void Pointer(int? physicalX, int? physicalY, bool inside)
    {
        // A scale of zero or less would make the division meaningless, so it falls back to 1. For
        // example, at scale 1.5 a physical x of 300 reaches the page as 200.
        var ratio = _controller.RasterizationScale <= 0 ? 1 : _controller.RasterizationScale;
        _web.ExecuteScriptAsync(physicalX is int x
            ? WebPolicy.PointerUpdate((int)Math.Round(x / ratio), (int)Math.Round(physicalY!.Value / ratio), inside)
            : WebPolicy.PointerUpdate(null, null, false));
    }

    public bool Paused => _paused;

    /// <summary>PNG of the current page, for the browser's still preview.</summary>
    public async Task<byte[]> CaptureAsync()
    {
        // The capture is written into memory and copied out, so the stream can be disposed when
        // the method returns.
        using var stream = new MemoryStream();
        await _web.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
        return stream.ToArray();
    }

    void PushPacing() => _web.ExecuteScriptAsync(WebPolicy.PacingUpdate(_fps, _paused));

    void CancelHide() { _pendingHide?.Cancel(); _pendingHide = null; }

    /// <summary>
    /// Long URLs and messages are cut to max characters plus an ellipsis; for example, a
    /// 300-character URL is logged as 120 characters and "…".
    /// </summary>
    static string Short(string s, int max = 120) => s.Length <= max ? s : s[..max] + "…";

    public void Dispose()
    {
        // Dispose is idempotent; a second call must not park the view again.
        if (_disposed) return;
        _disposed = true;
        CancelHide();
        Park(this);
    }

    // Park rather than dispose: the view is hidden, muted and suspended, then closed after ParkFor
    // or as soon as another view is created.
    static void Park(WebWallpaper w)
    {
        // Only one view is parked at a time.
        // Closing the previous parked view first keeps at most one hidden browser view alive at
        // any time.
        _parked?.CloseParked();
        _parked = w;

        try
        {
            w._controller.IsVisible = false;
            w._web.IsMuted = true;
            // Pacing is set to 1 fps and paused and media is held before the suspend, so the page
            // goes quiet even if the suspend is refused.
            w._web.ExecuteScriptAsync("window.__lwPacing&&window.__lwPacing(1,true);window.__lwMedia&&window.__lwMedia(true)");
            // Suspend rather than leave the page running at its minimum rate in a window nobody sees.
            w.SuspendParkedAsync();
        }
        catch (Exception e) when (e is InvalidOperationException or COMException)
        {
            // Disposal is already in flight - closing the control cancels everything it was doing.
            w.CloseParked();
            return;
        }
        // This runs only when parking succeeded; the catch path has already closed the view.
        CloseLaterAsync(w);
    }

    // Fire-and-forget from Park, so it carries its own guarded state: disposal can race the suspend.
    async Task SuspendParkedAsync()
    {
        try { await _web.TrySuspendAsync(); }
        catch (Exception e) when (e is InvalidOperationException or COMException) { }
    }

    static async Task CloseLaterAsync(WebWallpaper w)
    {
        await Task.Delay(ParkFor);
        // Comparing with _parked means a view that a newer park or create has already closed is
        // not closed twice from here.
        if (_parked == w) w.CloseParked();
    }

    void CloseParked()
    {
        // The parked slot is cleared only if it still holds this view, so closing an older view
        // cannot unpark a newer one.
        if (_parked == this) _parked = null;
        try { _controller.Close(); }
        catch (Exception e) when (e is InvalidOperationException or COMException) { }
    }
}
