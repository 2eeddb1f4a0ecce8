using System.Text.Json.Serialization;

namespace Cyvevio.Core.Package;

/// <summary>One of the engine's render paths.</summary>
[JsonConverter(typeof(WallpaperTypeConverter))]
public enum WallpaperType
{
    /// <summary>A looping video file.</summary>
    Video,

    /// <summary>Metal shader scene.</summary>
    Metal,

    /// <summary>A web page rendered in a WebView.</summary>
    Web,

    /// <summary>An HLSL shader scene.</summary>
    Hlsl,

    /// <summary>A still image.</summary>
    Image,
}
