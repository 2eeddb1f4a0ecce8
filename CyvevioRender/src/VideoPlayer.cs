using System.Threading;

using System;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Vortice.MediaFoundation;

namespace Cyvevio.Render;

public sealed class VideoPlayer : IDisposable
{
    /// <summary>
    /// Startup runs once per process; the flag is not guarded, so players are expected to be
    /// created on one thread.
    /// </summary>
    private static bool _started;

    private readonly IMFDXGIDeviceManager _manager;
    private readonly IMFMediaEngine _engine;
    private volatile bool _ready;
    private volatile string _error;
    /// <summary>
    /// MinValue never equals a real timestamp, so the first tick always counts as a new frame.
    /// </summary>
    private long _lastPts = long.MinValue;
    private bool _wantPlaying;

    public VideoPlayer(Gpu gpu, string path)
    {
        if (!_started)
        {
            MediaFactory.MFStartup(true).CheckError();
            _started = true;
        }

        // The engine renders through the renderer's own device — the video never round-trips
        // through system memory.
        _manager = MediaFactory.MFCreateDXGIDeviceManager();
        _manager.ResetDevice(gpu.Device).CheckError();

        using var attrs = MediaFactory.MFCreateAttributes(2);
        attrs.DxgiManager = _manager;
        attrs.VideoOutputFormat = Format.B8G8R8A8_UNorm;

        using var factory = new IMFMediaEngineClassFactory();
        _engine = factory.CreateInstance(MediaEngineCreateFlags.None, attrs, OnEvent);
        // Muted, so the wallpaper cannot start life at full volume.
        _engine.Muted = true;
        _engine.Loop = true;
        // AutoPlay is off so playback starts only through Play, which keeps _wantPlaying in step
        // with the engine.
        _engine.AutoPlay = false;
        _engine.SetSource(path).CheckError();
    }

    public bool Ready => _ready;
    public string Error => _error;

    /// <remarks>Called on Media Foundation's thread.</remarks>
    private void OnEvent(MediaEngineEvent ev, nuint param1, int param2)
    {
        switch (ev)
        {
            case MediaEngineEvent.LoadedMetadata:
                Volatile.Write(ref _ready, true);
                break;
            case MediaEngineEvent.Error:
                Volatile.Write(ref _error, $"media error {(MediaEngineErr)(int)param1} (0x{param2:X8})");
                break;
        }
    }

    public void Play()
    {
        // Repeated calls are ignored so the engine only gets a call on a real change of state.
        if (_wantPlaying)
        {
            return;
        }

        _wantPlaying = true;
        _engine.Play();
    }
    public void Pause()
    {
        if (!_wantPlaying)
        {
            return;
        }

        _wantPlaying = false;
        _engine.Pause();
    }

    /// <summary>The playback position, in seconds.</summary>
    public double Position => _engine.CurrentTime;

    /// <summary>True when a new frame is ready — rendering only while the picture changes.</summary>
    public bool NewFrame()
    {
        // A non-zero result means no frame this tick; an unchanged timestamp means the picture
        // hasn't changed.
        if (!_ready || _engine.OnVideoStreamTick_(out long pts).Code != 0 || pts == _lastPts)
        {
            return false;
        }

        _lastPts = pts;
        return true;
    }

    /// <summary>A re-attach to a fresh swap chain re-presents the last frame — make it the next one.</summary>
    public void ForceNext() => _lastPts = long.MinValue;

    /// <summary>
    /// Transfers the current frame onto a target texture, cover-cropped. On the same device,
    /// so no shared-handle step.
    /// </summary>
    internal void TransferTo(ID3D11Texture2D target, int width, int height)
    {
        _engine.GetNativeVideoSize(out int vw, out int vh);
        if (vw <= 0 || vh <= 0)
        {
            return;
        }

        double ar = (double)vw / vh, screen = (double)width / height;
        // A wider video keeps full height and crops the sides, e.g. 16:9 on 4:3 keeps 0.125 to
        // 0.875 of the width.
        var src = ar > screen
            ? Rect((float)(0.5 - screen / ar / 2), 0f, (float)(0.5 + screen / ar / 2), 1f)
            : Rect(0f, (float)(0.5 - ar / screen / 2), 1f, (float)(0.5 + ar / screen / 2));
        var dest = new RectI(0, 0, width, height);
        _engine.TransferVideoFrame(target, src, ref dest);
    }

    private static VideoNormalizedRect Rect(float left, float top, float right, float bottom) => new()
    {
        Left = left,
        Top = top,
        Right = right,
        Bottom = bottom,
    };

    public void Dispose()
    {
        // Shutdown comes before release so the engine stops calling OnEvent on its own thread.
        _engine.Shutdown();
        _engine.Dispose();
        _manager.Dispose();
        // No MFShutdown: other players in the process may still be running.
    }
}
