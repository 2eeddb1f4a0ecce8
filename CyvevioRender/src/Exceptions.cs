using System;

namespace Cyvevio.Render;

/// <summary>The HLSL didn't compile.</summary>
public sealed class ShaderRejectedException : Exception
{
    public ShaderRejectedException(string message) : base(message) { }
}

/// <summary>An image needs a codec extension from the Store that isn't installed.</summary>
public sealed class ImageCodecMissingException : Exception
{
    /// <summary>
    /// Store product ids used to build the page link for each missing codec.
    /// </summary>
    public const string HeifStoreId = "9PMMSR1CGPWG";
    public const string HevcStoreId = "9NMZLZ57R3T7";

    public ImageCodecMissingException(string codec, string message) : base(message)
    {
        Codec = codec;
    }

    /// <summary>The missing codec ("heif" or "hevc").</summary>
    public string Codec { get; }

    /// <summary>The Store page of the extension that provides the codec.</summary>
    public string StoreUri =>
        "ms-windows-store://pdp/?ProductId=" + (Codec == "heif" ? HeifStoreId : HevcStoreId);
}
