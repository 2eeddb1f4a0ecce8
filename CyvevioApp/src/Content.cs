using System.Diagnostics;
using Cyvevio.Core.Audio;
using Cyvevio.Core.Config;
using Cyvevio.Core.Package;
using Cyvevio.Core.Shader;
using Cyvevio.Platform;
using Cyvevio.Platform.Desktop;
using Cyvevio.Render;

namespace Cyvevio.App;

internal readonly record struct ScreenTurn(DesktopScreens.Screen Screen, bool Live, bool Frozen, int Fps)
{
    public string Device => Screen.Monitor.Device;
}

internal sealed record Services(
    AudioFeed Audio,
    NowPlaying NowPlaying,
    Stopwatch Clock);

/// <summary>What a player puts on screen; picks a renderer per wallpaper type.</summary>
internal abstract class Content : IDisposable
{
    protected readonly Gpu Gpu;
    protected readonly LoadedWallpaper Wallpaper;
    protected readonly Action<string> Log;
    protected readonly Services Services;

    /// <summary>How long, in milliseconds, the player may wait before its next step.</summary>
    public virtual int WakeMs => 250;

    protected Content(Gpu gpu, LoadedWallpaper wallpaper, Action<string> log, Services services)
    {
        Gpu = gpu;
        Wallpaper = wallpaper;
        Log = log;
        Services = services;
    }

    /// <summary>Reload the content; does nothing by default.</summary>
    public virtual void Refresh() { }

    public abstract void ApplyConfig(IReadOnlyDictionary<string, ConfigValue> values);

    public abstract void Attach(IReadOnlyList<DesktopScreens.Screen> screens);

    /// <summary>Draw the turns this frame brought; returns whether anything was drawn.</summary>
    public abstract bool Step(IReadOnlyList<ScreenTurn> turns);

    public abstract void Dispose();

    public static Content Create(Gpu gpu, LoadedWallpaper w, IReadOnlyDictionary<string, ConfigValue> config, Action<string> log, Services services)
    {
        var content = w.Manifest.Type switch
        {
            WallpaperType.Video => new VideoContent(gpu, w, log, services),
            WallpaperType.Web => new WebContentHost(gpu, w, log, services),
            WallpaperType.Hlsl => new ShaderContent(gpu, w, log, services),
            WallpaperType.Image => (Content)(w.Stills is IRotationSource
                ? new RotationContent(gpu, w, log, services, (IRotationSource)w.Stills!)
                : new ImageContent(gpu, w, log, services)),
            _ => throw PackageException.MadeForMac(),
        };
        // Config is applied before the content is returned, so a caller never sees it with unset
        // values.
        content.ApplyConfig(config);
        return content;
    }
}

internal sealed class ShaderContent : Content
{
    private readonly ShaderProgram _program;
    private ShaderUniforms _uniforms;
    private readonly Dictionary<string, ScreenRenderer> _renderers = new();
    private readonly HashSet<string> _owed = new();
    private readonly Stopwatch _clock = new();
    private bool _holdsAudio;
    private bool _cappedForSilence;

    public ShaderContent(Gpu gpu, LoadedWallpaper w, Action<string> log, Services services)
        : base(gpu, w, log, services)
    {
        _uniforms = new ShaderUniforms();
        _program = ShaderProgram.Create(gpu, w.EntrySource, w.Manifest.Capabilities?.AudioReactive == true, w.Manifest.Entry);
        // Defaults reach the uniform block up front, so parameters the user
        // has not set do not start at zero.
        var schema = w.Schema;
        _uniforms.Apply(ConfigValue.Defaults(schema), schema);
    }

    public override void Attach(IReadOnlyList<DesktopScreens.Screen> screens)
    {
        foreach (var r in _renderers.Values) r.Dispose();
        _renderers.Clear();
        _owed.Clear();
        foreach (var s in screens)
        {
            _renderers[s.Monitor.Device] = new ScreenRenderer(Gpu, Native.N(s.Window), (int)s.Monitor.Bounds.Width, (int)s.Monitor.Bounds.Height);
            _owed.Add(s.Monitor.Device);
        }
    }

    public override bool Step(IReadOnlyList<ScreenTurn> turns)
    {
        var live = turns.Where(t => t.Live && _renderers.ContainsKey(t.Device)).ToList();
        // A hidden screen is redrawn once after it becomes owed, so a new config or new swap chain
        // still reaches a screen that is not live.
        var redraws = turns.Where(t => !t.Live && _owed.Contains(t.Device) && _renderers.ContainsKey(t.Device)).ToList();

        // The clock runs only while something is shown live.
        if (live.Count > 0) _clock.Start(); else _clock.Stop();

        HoldAudio(live.Count > 0);
        if (live.Count == 0 && redraws.Count == 0) return false;

        _uniforms.Time = (float)_clock.Elapsed.TotalSeconds;
        var reactive = _program.AudioReactive;
        if (reactive)
        {
            var frame = Services.Audio.Frame(Services.Clock.Elapsed.TotalSeconds);
            Gpu.UploadAudio(frame, Services.Audio.History());

            // Cap the frame rate while the audio is silent; the two thresholds
            // keep the cap from flapping on and off.
            if (!_cappedForSilence && frame.Active < 0.02f) _cappedForSilence = true;
            else if (_cappedForSilence && frame.Active > 0.1f) _cappedForSilence = false;
        }

        foreach (var t in redraws)
        {
            _renderers[t.Device].Render(_program, _uniforms, 0u, reactive);
            _owed.Remove(t.Device);
        }

        for (var i = 0; i < live.Count; i++)
        {
            var turn = live[i];
            // The silence cap only lowers the target; a screen already asking for 30 fps or less
            // keeps its own rate.
            var fps = reactive && _cappedForSilence ? Math.Min(turn.Fps, SilenceCap) : turn.Fps;
            // Only the first live screen waits on vsync; the rest present at interval 0 so several
            // monitors do not each add a full vsync wait per frame.
            var interval = i == 0 ? Interval(turn.Screen.Monitor.RefreshHz, fps) : 0u;
            _renderers[turn.Device].Render(_program, _uniforms, interval, reactive);
            _owed.Remove(turn.Device);
        }

        return live.Count > 0;
    }

    private const int SilenceCap = 30;

    public override void ApplyConfig(IReadOnlyDictionary<string, ConfigValue> values)
    {
        // A fresh uniform block drops stale parameters, but the elapsed time is carried over so
        // animation does not jump back to zero.
        var t = _uniforms.Time;
        _uniforms = new ShaderUniforms();
        _uniforms.Apply(values, Wallpaper.Schema);
        _uniforms.Time = t;
        // Every screen is marked owed so hidden screens also get one redraw with the new values.
        foreach (var k in _renderers.Keys) _owed.Add(k);
    }

    /// <summary>Hold the audio client only between going on screen and coming off.</summary>
    private void HoldAudio(bool hold)
    {
        // The flag keeps Acquire and Release paired one to one, so repeated calls with the same
        // state never change the feed's user count twice.
        if (!_program.AudioReactive || hold == _holdsAudio) return;
        _holdsAudio = hold;
        if (hold) Services.Audio.Acquire(); else Services.Audio.Release();
    }

    /// <summary>Vsync divisor for a target frame rate, rounded and kept between 1 and 4.</summary>
    internal static uint Interval(int refreshHz, int fps)
        => (uint)Math.Clamp(Math.Round(refreshHz / (double)Math.Max(1, fps)), 1, 4);

    public override void Dispose()
    {
        // Releasing before disposing keeps the shared feed's user count right when a live shader
        // is torn down.
        HoldAudio(false);
        foreach (var r in _renderers.Values) r.Dispose();
        _program.Dispose();
    }
}

/// <summary>
/// Decoded video, one player handed to every screen's renderer in turn so all
/// monitors show the same frame.
/// </summary>
internal sealed class VideoContent : Content
{
    private readonly VideoPlayer _player;
    private readonly Dictionary<string, ScreenRenderer> _renderers = new();
    private readonly HashSet<string> _owed = new();
    private bool _reportedError;

    // Waits for the compositor's next frame; paces polling while playing.
    [System.Runtime.InteropServices.DllImport("dwmapi")]
    private static extern int DwmFlush();

    private bool _live;
    private int _pollMs; // wake interval while playing

    public VideoContent(Gpu gpu, LoadedWallpaper w, Action<string> log, Services services)
        : base(gpu, w, log, services)
    {
        if (!gpu.VideoCapable)
            throw new VideoImportException(L.S("win.video.noDecoder"));
        var path = w.Folder is { } folder ? Path.Combine(folder, w.Manifest.Entry.Replace('/', Path.DirectorySeparatorChar)) : null;
        if (path is null || !File.Exists(path)) throw PackageException.MissingEntry(w.Manifest.Entry);
        _player = new VideoPlayer(gpu, path);
    }

    public override void Attach(IReadOnlyList<DesktopScreens.Screen> screens)
    {
        foreach (var r in _renderers.Values) r.Dispose();
        _renderers.Clear();
        _owed.Clear();
        _player.ForceNext(); // fresh swap chains know no frame
        foreach (var s in screens)
        {
            _renderers[s.Monitor.Device] = new ScreenRenderer(Gpu, Native.N(s.Window), (int)s.Monitor.Bounds.Width, (int)s.Monitor.Bounds.Height);
            _owed.Add(s.Monitor.Device);
        }
    }

    public override bool Step(IReadOnlyList<ScreenTurn> turns)
    {
        var error = _player.Error;
        if (error is not null && !_reportedError)
        {
            Log($"video: {error}");
            _reportedError = true;
        }

        var live = turns.Where(t => t.Live && _renderers.ContainsKey(t.Device)).ToList();
        // One player feeds every screen, so it plays if any screen is live and pauses only when
        // none are.
        if (live.Count > 0) _player.Play(); else _player.Pause();

        var show = turns.Where(t => _renderers.ContainsKey(t.Device) && (t.Live || _owed.Contains(t.Device))).ToList();
        _live = live.Count > 0;
        // With nothing to show or no new decoded frame, nothing is presented; owed screens stay
        // owed until a frame arrives.
        if (show.Count == 0 || !_player.NewFrame())
        {
            if (_live)
            {
                // If the flush already waited for the compositor, step again
                // at once; if it returned promptly, wait a short poll interval.
                var qpc = Stopwatch.GetTimestamp();
                DwmFlush();
                // More than 2 ms spent in the flush means it already waited for a compositor
                // frame, so the next step runs at once; otherwise it sleeps 4 ms.
                _pollMs = Stopwatch.GetElapsedTime(qpc).TotalMilliseconds > 2 ? 0 : PollMs;
            }
            return false;
        }

        for (var i = 0; i < show.Count; i++)
        {
            _renderers[show[i].Device].PresentVideo(_player, 0u);
            _owed.Remove(show[i].Device);
        }
        return true;
    }

    /// <summary>While playing, wake at the poll interval; otherwise idle at 250 ms.</summary>
    public override int WakeMs => _live ? _pollMs : 250;

    const int PollMs = 4;

    public override void ApplyConfig(IReadOnlyDictionary<string, ConfigValue> values) { }

    public override void Dispose()
    {
        foreach (var r in _renderers.Values) r.Dispose();
        _player.Dispose();
    }
}
