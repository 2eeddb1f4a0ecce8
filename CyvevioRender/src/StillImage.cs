using System.IO;

using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System;
using System.Globalization;
using System.Linq;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Cyvevio.Render;

/// <summary>
/// A still image brought down to the size the desktop needs: the codec drops pixels for us while
/// it decodes (<see cref="BitmapTransform.ScaledWidth"/>/<see cref="BitmapTransform.ScaledHeight"/>),
/// the EXIF orientation is applied (a JPEG shot on its side must come up the right way), and the
/// centre is cropped to the cover rectangle.
/// </summary>
public static partial class StillImage
{
    /// <summary>There's no decoder component for the file.</summary>
    private const int ComponentNotFound = unchecked((int)0x88982F50);
    private const int UnknownImageFormat = unchecked((int)0x88982F07);

    /// <summary>The width and height a file presents once its orientation is applied.</summary>
    /// <exception cref="ImageCodecMissingException">The HEIF it is has no HEVC decoder.</exception>
    public static (int Width, int Height) Probe(string path)
    {
        var data = File.ReadAllBytes(path);
        var heif = IsHeif(path);
        var decoder = Open(data, heif);
        // Oriented sizes already swap width and height for rotated photos, so a portrait shot on
        // its side reports as portrait.
        int w = (int)decoder.OrientedPixelWidth, h = (int)decoder.OrientedPixelHeight;
        // The decoder knows its own orientation; a second quick decode confirms the pixels open.
        Pixels(decoder, heif, Math.Max(1, (int)Math.Round(64.0 * w / Math.Max(w, h))),
            Math.Max(1, (int)Math.Round(64.0 * h / Math.Max(w, h))));
        return (w, h);
    }

    /// <summary>Pixels of <paramref name="width"/> × <paramref name="height"/>, the right
    /// way up, centred on the cover rectangle. BGRA, top-down.</summary>
    /// <exception cref="ImageCodecMissingException">The HEIF has no HEVC decoder.</exception>
    public static byte[] DecodeCover(byte[] data, int width, int height, string nameHint = null)
    {
        var heif = nameHint != null && IsHeif(nameHint);
        return Pixels(Open(data, heif), heif, width, height);
    }

    /// <inheritdoc cref="DecodeCover(byte[], int, int, string)"/>
    public static byte[] DecodeCover(string path, int width, int height)
    {
        return DecodeCover(File.ReadAllBytes(path), width, height, path);
    }

    /// <summary>
    /// Whether a file is HEIF, by name. Deliberately NOT decided from the decoder's reported
    /// container format: the native BitmapDecoder reports "Unknown" for HEIC on the very systems
    /// that need this HEVC fallback, so keying the fallback off the container silently kept the
    /// image declined rather than ever falling back.
    /// </summary>
    private static bool IsHeif(string name) =>
        Path.GetExtension(name).ToLowerInvariant() is ".heic" or ".heif";

    /// <param name="heif">Whether this is HEIF pixel data — a decode failure then reports the
    /// missing HEVC codec.</param>
    private static byte[] Pixels(BitmapDecoder decoder, bool heif, int width, int height)
    {
        int pw = (int)decoder.PixelWidth, ph = (int)decoder.PixelHeight;
        // Scale only as far as the cover rectangle needs, preserving the aspect ratio; BGRA is
        // Windows' 8-bit layout.
        int orientation = Orientation(decoder);
        // EXIF values 5 to 8 swap axes, so the stored width maps to the visible height.
        bool swap = orientation >= 5; // 5..8 are the transposed/rotated ones in EXIF
        int visW = swap ? ph : pw, visH = swap ? pw : ph;
        // Cover scale is the larger ratio, e.g. a 1920×1080 screen from 4000×3000 gives max(0.48,
        // 0.36) = 0.48, so 1920×1440.
        double scale = Math.Max((double)width / visW, (double)height / visH);
        // Never round below the cover rectangle.
        int sw = Math.Max(swap ? height : width, (int)Math.Ceiling(pw * scale - 1e-6));
        int sh = Math.Max(swap ? width : height, (int)Math.Ceiling(ph * scale - 1e-6));
        sw = Math.Max(1, sw);
        sh = Math.Max(1, sh);
        var transform = new BitmapTransform { ScaledWidth = (uint)sw, ScaledHeight = (uint)sh, InterpolationMode = BitmapInterpolationMode.Fant };
        byte[] src;
        try
        {
            // The codec is told to ignore orientation because OrientAndCrop applies it, and
            // applying it twice would rotate twice.
            var provider = decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                transform, ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.ColorManageToSRgb).AsTask().GetAwaiter().GetResult();
            src = provider.DetachPixelData();
        }
        catch (Exception ex) when (heif)
        {
            // The actual HRESULT, hex: a codec that's registered and fails tells the user something
            // different from one that isn't a codec here at all.
            throw new ImageCodecMissingException("hevc", $"HEIF pixels didn't decode (0x{ex.HResult:X8}): {ex.Message}");
        }

        // Orient, then crop to the cover rectangle by whole-pixel centring; the scale above
        // already guarantees at least the cover size.
        return OrientAndCrop(src, sw, sh, orientation, width, height);
    }

    /// <summary>The file's EXIF orientation value (1–8; 1 when unknown).</summary>
    private static int Orientation(BitmapDecoder decoder)
    {
        try
        {
            var props = decoder.BitmapProperties.GetPropertiesAsync(new[] { "System.Photo.Orientation" }).AsTask().GetAwaiter().GetResult();
            if (props.TryGetValue("System.Photo.Orientation", out var prop) && prop.Value is { } v)
            {
                int o = Convert.ToInt32(v, CultureInfo.InvariantCulture);
                // Values outside 1..8 are treated as upright.
                return o is >= 1 and <= 8 ? o : 1;
            }
        }
        catch (Exception) { /* no EXIF — take it as drawn */ }
        return 1;
    }

    /// <summary>Applies EXIF orientation <paramref name="orientation"/> to <paramref name="src"/>
    /// (<c>w×h</c> stored pixels) while cropping to the <paramref name="tw"/> ×
    /// <paramref name="th"/> cover rectangle. Pure on purpose so it's testable without a codec.</summary>
    internal static byte[] OrientAndCrop(byte[] src, int w, int h, int orientation, int tw, int th)
    {
        bool swap = orientation >= 5;
        int ow = swap ? h : w, oh = swap ? w : h; // oriented image size
        // Odd leftovers drop the extra pixel on the right and bottom, e.g. 1921 wide for 1920
        // gives cx = 0.
        int cx = Math.Max(0, (ow - tw) / 2), cy = Math.Max(0, (oh - th) / 2);
        var dst = new byte[tw * th * 4];
        var s = MemoryMarshal.Cast<byte, uint>(src);
        var d = MemoryMarshal.Cast<byte, uint>(dst.AsSpan());
        for (int y = 0; y < th; y++)
        {
            // Clamping repeats the edge pixel if the source is ever smaller than the target
            // instead of reading past it.
            int oy = Math.Min(oh - 1, y + cy);
            for (int x = 0; x < tw; x++)
            {
                int ox = Math.Min(ow - 1, x + cx);
                int sx, sy;
                switch (orientation)
                {
                    case 2: (sx, sy) = (w - 1 - ox, oy); break;
                    case 3: (sx, sy) = (w - 1 - ox, h - 1 - oy); break;
                    case 4: (sx, sy) = (ox, h - 1 - oy); break;
                    case 5: (sx, sy) = (oy, ox); break;
                    case 6: (sx, sy) = (oy, h - 1 - ox); break;
                    case 7: (sx, sy) = (w - 1 - oy, h - 1 - ox); break;
                    case 8: (sx, sy) = (w - 1 - oy, ox); break;
                    default: (sx, sy) = (ox, oy); break;
                }

                // Pixels are read as 32-bit words; OR-ing the top byte sets alpha to 255 on
                // little-endian BGRA.
                d[y * tw + x] = s[sy * w + sx] | 0xFF000000; // alpha forced opaque
            }
        }

        return dst;
    }
}
