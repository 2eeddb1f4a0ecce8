using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Cyvevio.Render;

public static partial class StillImage
{
    /// <summary>
    /// A decoder over the file's bytes. HEIF is handed to the HEIF decoder by its id: that decoder
    /// is the Store extension, so when it can't be found, or can't read the container, the
    /// extension is what's missing.
    /// </summary>
    /// <exception cref="ImageCodecMissingException">The HEIF has no HEIF decoder.</exception>
    private static BitmapDecoder Open(byte[] data, bool heif)
    {
        // The decoder reads from the stream for as long as it lives, so the stream isn't disposed.
        var stream = new InMemoryRandomAccessStream();
        stream.WriteAsync(data.AsBuffer()).AsTask().GetAwaiter().GetResult();
        stream.Seek(0);
        try
        {
            var open = heif ? BitmapDecoder.CreateAsync(BitmapDecoder.HeifDecoderId, stream) : BitmapDecoder.CreateAsync(stream);
            return open.AsTask().GetAwaiter().GetResult();
        }
        catch (Exception ex) when (heif && ex.HResult is ComponentNotFound or UnknownImageFormat)
        {
            throw new ImageCodecMissingException("heif", $"HEIF didn't open (0x{ex.HResult:X8}): {ex.Message}");
        }
    }
}
