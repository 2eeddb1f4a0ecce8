using System.Runtime.InteropServices;
using System.Text.Json;
using Velopack;
using Velopack.Sources;

namespace Cyvevio.App;

/// <summary>
/// Checks for new releases in the background, downloads them, and applies them on
/// request. <see cref="RunHooks"/> handles the installer's lifecycle hooks.
/// </summary>
sealed class Updater
{
    // Where the installed build looks unless told otherwise by an environment variable
    // or the settings' feed.
    const string BuiltInFeed = "https://updates.example/windows";
    static readonly TimeSpan Every = TimeSpan.FromHours(6);
    readonly Settings _settings;
    readonly Action<string> _log;

    UpdateManager? _manager;
    UpdateInfo? _ready;
    DateTime _next;
    Task? _running;

    public Updater(Settings settings, Action<string> log)
    {
        _settings = settings;
        _log = log;
        // The first check is 20 seconds after startup, not at once.
        _next = DateTime.UtcNow + TimeSpan.FromSeconds(20);
    }

    /// <summary>The version waiting in the staging area, or null.</summary>
    public string? ReadyVersion => _ready?.TargetFullRelease.Version.ToString();

    public event Action<string>? UpdateReady;

    /// <summary>Where to look, or null when the user has opted out.</summary>
    string? Feed()
    {
        // The environment variable wins over the settings feed, which wins over the built-in feed.
        // A blank value at any level opts out rather than falling through.
        var feed = Environment.GetEnvironmentVariable("CYVEVIO_UPDATE_URL") ?? _settings.UpdateFeed ?? BuiltInFeed;
        if (string.IsNullOrWhiteSpace(feed)) return null;
        var runtime = RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.Arm64
            ? "win-arm64"
            : "win-x64";
        // A local folder keeps the same layout as the channel with backslash separators.
        return feed.TrimEnd('/', '\\') + (feed.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? "/" : "\\") + runtime;
    }

    /// <summary>Once per period: quietly look, then stage anything found. Never throws.</summary>
    public void Tick()
    {
        // A failed check waits the same period as a quiet one, and must not be
        // retried ahead of it.
        if (DateTime.UtcNow < _next) return;
        // No new check starts while one is running or once a build is staged. A staged build stops
        // all further checks until restart.
        if (_running is { IsCompleted: false } || _ready is not null) return;
        // The next time is set before the check starts, so a failed check still waits the full 6
        // hours.
        _next = DateTime.UtcNow + Every;
        _running = CheckAsync();
    }

    async Task CheckAsync()
    {
        try
        {
            var feed = Feed();
            if (feed is null) return; // opted out
            // The manager is created on the first check and then reused, so a later change to the
            // feed has no effect until restart.
            _manager ??= new UpdateManager(feed.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? new SimpleWebSource(feed)
                : new SimpleFileSource(new DirectoryInfo(feed)), null, null);
            if (!_manager.IsInstalled)
            {
                _log("update: not an installed copy; skipping");
                return;
            }
            var info = await _manager.CheckForUpdatesAsync();
            if (info is null)
            {
                _log($"update: up to date ({_manager.CurrentVersion}) at {feed}");
                return;
            }
            _log($"update: downloading {info.TargetFullRelease.Version} from {feed}");
            await _manager.DownloadUpdatesAsync(info);
            // Set only after the download completes, so ReadyVersion and RestartToUpdate never
            // point at a partial download.
            _ready = info;
            UpdateReady?.Invoke(info.TargetFullRelease.Version.ToString());
        }
        catch (Exception ex)
        {
            _log("update: " + ex.Message);
        }
    }

    /// <summary>Restart into the staged build. Settings are saved; nothing else to persist.</summary>
    public void RestartToUpdate()
    {
        if (_manager is null || _ready is null) return;
        _log($"update: restarting into {_ready.TargetFullRelease.Version}");
        _manager.ApplyUpdatesAndRestart(_ready.TargetFullRelease);
    }

    /// <summary>
    /// Runs the installer's lifecycle hooks. Before uninstall, undoes what the app
    /// registered with the system and restores the original desktop.
    /// </summary>
    public static void RunHooks()
    {
        VelopackApp.Build().OnBeforeUninstallFastCallback(_ =>
        {
            // Each step is wrapped in its own try, so one failure doesn't stop the rest and
            // uninstall is never blocked.
            try { Startup.Enabled = false; } catch { }
            try { ScreenSaverSetup.Disable(); } catch { }
            try { FileAssociation.Unregister(); } catch { }
            try { DeepLink.Unregister(); } catch { }
            try { DesktopMenu.Unregister(); } catch { }
            try
            {
                var s = Settings.Load();
                // Restore runs only if originals were recorded.
                if (s.DesktopOriginals.Count > 0) DesktopMatch.Restore(s);
            }
            catch { }
        }).Run();
    }
}
