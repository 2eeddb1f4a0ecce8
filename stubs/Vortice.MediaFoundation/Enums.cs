// Stand-in replacement for the Vortice.MediaFoundation package, which the package feed doesn't
// serve: only the members Cyvevio's VideoPlayer calls, calling Windows' Media Foundation (mfplat.dll).
namespace Vortice.MediaFoundation;

/// <summary>MF_MEDIA_ENGINE_EVENT, the events VideoPlayer handles.</summary>
public enum MediaEngineEvent
{
    Error = 5,
    LoadedMetadata = 10,
}

/// <summary>MF_MEDIA_ENGINE_ERR, the code an Error event carries in param1.</summary>
public enum MediaEngineErr
{
    NoError = 0,
    Aborted = 1,
    Network = 2,
    Decode = 3,
    SrcNotSupported = 4,
    Encrypted = 5,
}

/// <summary>MF_MEDIA_ENGINE_CREATEFLAGS.</summary>
[Flags]
public enum MediaEngineCreateFlags
{
    None = 0,
}

/// <summary>MFVideoNormalizedRect: a rectangle in 0..1 units of the video frame.</summary>
public struct VideoNormalizedRect
{
    public float Left;
    public float Top;
    public float Right;
    public float Bottom;
}
