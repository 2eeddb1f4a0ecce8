using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Cyvevio.Platform.Audio;

/// <summary>Receives one captured block: mono samples and the rate they were captured at.</summary>
public delegate void FramesCaptured(ReadOnlySpan<float> frames, double sampleRate);

/// <summary>
/// WASAPI loopback of the default output device: what the speakers play, mixed down to mono
/// float frames.
/// </summary>
public sealed class LoopbackCapture : IDisposable
{
    private readonly FramesCaptured _onFrames;
    private readonly MMDevice _device;
    private readonly WasapiLoopbackCapture _capture;
    private float[] _mono = [];

    /// <summary>Raised once when capture ends, with the reason.</summary>
    public event Action<string>? Stopped;

    /// <summary>The id of the device being captured.</summary>
    public string? DeviceId { get; }

    /// <summary>The current default output device's id; null when there is none.</summary>
    public static string? DefaultDeviceId()
    {
        using var devices = new MMDeviceEnumerator();
        if (!devices.TryGetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia, out MMDevice? device)) return null;
        using (device) return device?.ID;
    }

    public LoopbackCapture(FramesCaptured onFrames)
    {
        _onFrames = onFrames;
        _device = WasapiLoopbackCapture.GetDefaultLoopbackCaptureDevice();
        DeviceId = _device.ID;
        _capture = new WasapiLoopbackCapture(_device);
        _capture.DataAvailable += OnData;
        _capture.RecordingStopped += (_, e) => Stopped?.Invoke(e.Exception?.Message ?? "stopped");
    }

    public void Start() => _capture.StartRecording();

    private void OnData(object? sender, WaveInEventArgs e)
    {
        WaveFormat format = _capture.WaveFormat;
        int channels = Math.Max(format.Channels, 1);
        int bytesPerSample = format.BitsPerSample / 8;
        int frames = e.BytesRecorded / (bytesPerSample * channels);
        if (frames == 0) return;
        if (_mono.Length < frames) _mono = new float[frames];

        // The shared-mode mix format is 32-bit float; 16-bit PCM is scaled to the same range.
        ReadOnlySpan<byte> data = e.Buffer.AsSpan(0, e.BytesRecorded);
        for (int i = 0; i < frames; i++)
        {
            float sum = 0;
            for (int c = 0; c < channels; c++)
            {
                int at = (i * channels + c) * bytesPerSample;
                sum += bytesPerSample == 4
                    ? BitConverter.ToSingle(data.Slice(at, 4))
                    : BitConverter.ToInt16(data.Slice(at, 2)) / 32768f;
            }
            _mono[i] = sum / channels;
        }

        _onFrames(_mono.AsSpan(0, frames), format.SampleRate);
    }

    public void Dispose()
    {
        _capture.StopRecording();
        _capture.Dispose();
        _device.Dispose();
    }
}
