using Cyvevio.Core.Audio;
using Cyvevio.Core.Shader;
using Cyvevio.Platform.Audio;

namespace Cyvevio.App;

/// <summary>
/// Shared WASAPI loopback for players: one capture open while at least one
/// running player wants it and the setting is on. Spectrum, level and beat
/// come out as one <see cref="AudioUniforms"/> per frame.
///
/// <b>Release is not immediate.</b> Reopening a capture costs time, so
/// release arms a short grace (<see cref="ReleaseGrace"/>); an Acquire
/// inside it keeps the running capture, and only the expiry stops it.
/// </summary>
internal sealed class AudioFeed : IDisposable
{
    private static readonly TimeSpan ReleaseGrace = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan DeviceCheck = TimeSpan.FromSeconds(3);

    private readonly Action<string> _log;
    private LoopbackCapture? _capture;
    private int _users;
    private DateTime? _stopAt;
    private DateTime _nextDeviceCheck;
    private bool _enabled;
    private readonly AudioAnalyzer _analyzer = new();
    private readonly float[] _history = new float[2048];
    private readonly object _gate = new();
    private Task _worker = Task.CompletedTask;

    public AudioFeed(bool enabled, float gainDb, Action<string> log)
    {
        _enabled = enabled;
        _analyzer.GainDb = gainDb;
        _log = log;
    }

    public bool Listening { get; private set; }

    public float GainDb
    {
        get => _analyzer.GainDb;
        set => _analyzer.GainDb = value;
    }

    public bool InUse => _users > 0;

    public bool Enabled
    {
        get => _enabled;
        set { _enabled = value; Reconcile(); }
    }

    public void Acquire() { _users++; _stopAt = null; Reconcile(); }

    public void Release()
    {
        if (_users == 0) return;
        // Only the last release arms the grace; earlier releases just count down, and extra
        // releases at zero are ignored so the count never goes negative.
        if (--_users == 0) _stopAt = DateTime.UtcNow + ReleaseGrace;
    }

    /// <summary>Stop the capture once the release grace has run out, and
    /// restart it when the default output device changes. Called once a
    /// frame; the work itself is queued on the worker.</summary>
    public void Tick()
    {
        var now = DateTime.UtcNow;

        if (_stopAt is { } stopAt && now >= stopAt)
        {
            _stopAt = null;
            Run(StopCapture);
        }

        if (Listening && now >= _nextDeviceCheck)
        {
            _nextDeviceCheck = now + DeviceCheck;
            Run(() =>
            {
                var capture = _capture;
                if (capture is null) return;
                var current = LoopbackCapture.DefaultDeviceId();
                // A null id means no default device can be read right now; the capture is kept
                // rather than torn down.
                if (current is not null && current != capture.DeviceId)
                {
                    _log("audio: default output changed; restarting capture");
                    StopCapture();
                    StartCapture();
                }
            });
        }
    }

    public AudioUniforms Frame(double now) => _analyzer.Update(now);

    public float[] History()
    {
        _analyzer.CopyHistory(_history);
        return _history;
    }

    private void Reconcile()
    {
        // With users but the setting off, the else branch stops the capture; with no users and the
        // setting on, nothing is queued and the release grace decides when to stop.
        if (_users > 0 && _enabled) Run(StartCapture);
        else if (!_enabled) Run(StopCapture);
    }

    /// <summary>
    /// Queues work on a single background worker so capture changes run one
    /// at a time and off the caller's thread.
    /// </summary>
    private void Run(Action work)
    {
        // Each step is chained onto the previous one, so a stop queued after a start always runs
        // after it, even when callers race.
        lock (_gate) _worker = _worker.ContinueWith(_ => work(), TaskScheduler.Default);
    }

    private void StartCapture()
    {
        if (_capture is not null) return;
        try
        {
            var capture = new LoopbackCapture((frames, rate) => _analyzer.Ingest(frames, rate));
            // The capture is stored only after Start returns, so a failed Start leaves the feed
            // empty and the next Acquire or Reconcile tries again.
            capture.Stopped += why => _log($"audio: capture stopped ({why})");
            capture.Start();
            _capture = capture;
            Listening = true;
            _log("audio: listening to system output");
        }
        catch (Exception ex)
        {
            _log($"audio: capture failed: {ex.Message}");
        }
    }

    private void StopCapture()
    {
        if (_capture is null) return;
        _capture.Dispose();
        _capture = null;
        Listening = false;
        _log("audio: stopped listening");
    }

    public void Dispose()
    {
        Run(StopCapture);
        // The wait is bounded at three seconds so a stuck device cannot hang shutdown.
        _worker.Wait(TimeSpan.FromSeconds(3));
    }
}
