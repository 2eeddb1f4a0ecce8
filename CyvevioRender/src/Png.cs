/*
 * Writes a top-down BGRA buffer to disk as a minimal PNG. Write reorders each pixel to RGB behind
 * a zero filter byte per row and deflates all rows with zlib into memory. It then writes the
 * signature and the IHDR, IDAT and IEND chunks, and Chunk frames each one with its big-endian
 * length and a CRC.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using Cyvevio.Core.Package;

namespace Cyvevio.Render;

/// <summary>
/// PNG out, by hand — 8-bit RGB, one filter byte per row, the rows zlib-compressed into a single
/// IDAT chunk.
/// </summary>
public static class Png
{
    /// <param name="bgra">Top-down B8G8R8A8, straight alpha (alpha dropped).</param>
    public static void Write(string path, byte[] bgra, int width, int height)
    {
        // Each row is one filter byte plus three bytes per pixel: a 2×2 image needs 2 × 7 = 14
        // bytes.
        var rows = new byte[(width * 3 + 1) * height];
        for (int y = 0, p = 0; y < height; y++)
        {
            // Filter type 0 stores the row unchanged.
            rows[p++] = 0;
            for (int x = 0; x < width; x++)
            {
                int i = (y * width + x) * 4;
                // Source bytes run B, G, R, A, so offset +2 goes first and the alpha at +3 is
                // skipped.
                rows[p++] = bgra[i + 2];
                rows[p++] = bgra[i + 1];
                rows[p++] = bgra[i];
            }
        }

        using var z = new MemoryStream();
        // leaveOpen keeps z usable after the zlib stream is disposed, and that disposal flushes
        // the last compressed block before z.ToArray.
        using (var zlib = new System.IO.Compression.ZLibStream(z,
            System.IO.Compression.CompressionLevel.Optimal, true))
        {
            zlib.Write(rows);
        }

        using var f = File.Create(path);
        f.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var ihdr = new byte[13];
        WriteBigEndian(ihdr, 0, (uint)width);
        WriteBigEndian(ihdr, 4, (uint)height);
        // Bit depth 8; bytes 10 to 12 stay zero for deflate, standard filtering and no interlace.
        ihdr[8] = 8;
        ihdr[9] = 2; // RGB
        Chunk(f, "IHDR", ihdr);
        Chunk(f, "IDAT", z.ToArray());
        Chunk(f, "IEND", []);
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var hdr = new byte[8];
        WriteBigEndian(hdr, 0, (uint)data.Length);
        Encoding.ASCII.GetBytes(type, 0, 4, hdr, 4);
        s.Write(hdr);
        s.Write(data);
        // The CRC covers the four type bytes and the data, not the length field.
        var crcIn = new byte[4 + data.Length];
        Array.Copy(hdr, 4, crcIn, 0, 4);
        Array.Copy(data, 0, crcIn, 4, data.Length);
        var crc = new byte[4];
        WriteBigEndian(crc, 0, ZipArchive.Crc32(crcIn));
        s.Write(crc);
    }

    private static void WriteBigEndian(byte[] b, int o, uint v)
    {
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(o), v);
    }
}
