using System.Buffers.Binary;
using System.IO.Compression;

namespace Cyvevio.Core.Package;

/// <summary>
/// Reads a zip archive into its file entries.
/// </summary>
public static class ZipArchive
{
    // Limits protect against zip bombs: have the central directory declare absurd sizes and inflate until
    // memory runs out.
    /// <summary>Ceiling on entries in one archive.</summary>
    public const int MaxEntries = 4096;
    /// <summary>Ceiling on a single entry's size (256 MB).</summary>
    public const long MaxEntrySize = 256L * 1024 * 1024;
    /// <summary>Ceiling on the archive's total uncompressed size (1 GB).</summary>
    public const long MaxTotalSize = 1024L * 1024 * 1024;

    private const uint EocdSig = 0x06054B50;       // end of central directory
    private const uint CentralSig = 0x02014B50;    // central directory header
    private const uint LocalSig = 0x04034B50;      // local file header

    /// <summary>Extracts every file entry, keyed by its archive path.</summary>
    public static Dictionary<string, byte[]> Extract(ReadOnlySpan<byte> zip)
    {
        var result = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var entry in Entries(zip))
        {
            // Entries already checked that DataStart + CompSize lies within the buffer.
            var data = zip.Slice(entry.DataStart, entry.CompSize);
            // A later entry with the same name overwrites an earlier one.
            result[entry.Name] = entry.Method == 0 ? data.ToArray() : Inflate(data, entry.UncompSize);
        }

        return result;
    }

    /// <summary>
    /// Writes every file entry under <paramref name="directory"/> instead of keeping the extracted
    /// data in memory. Returns the written archive paths.
    /// </summary>
    public static List<string> ExtractTo(byte[] zip, string directory)
    {
        var root = Path.GetFullPath(directory);
        var written = new List<string>();
        foreach (var entry in Entries(zip))
        {
            // The resolved path must stay strictly under root; the trailing separator stops a
            // sibling such as "root2" from passing the prefix test.
            var destination = Path.GetFullPath(Path.Combine(root, entry.Name));
            if (!destination.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                throw PackageException.UnsafePath(entry.Name);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // CreateNew throws if the file already exists, so a duplicate name fails instead of
            // overwriting.
            using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write))
            {
                var payload = zip.AsMemory(entry.DataStart, entry.CompSize);
                if (entry.Method == 0)
                {
                    output.Write(payload.Span);
                }
                else
                {
                    InflateTo(payload, entry.UncompSize, output);
                }
            }

            written.Add(entry.Name);
        }

        return written;
    }

    /// <summary>Walks the zip structure, yielding each file entry's method and payload range.</summary>
    private static List<EntryInfo> Entries(ReadOnlySpan<byte> b)
    {
        // --- End of central directory ---
        if (b.Length < 22)
        {
            throw PackageException.NotAZip();
        }

        var eocd = FindEocd(b);
        // Only the 16-bit EOCD fields are read, so more than 65535 entries or offsets beyond 4 GiB
        // are not supported.
        var entryCount = U16(b, eocd + 10);
        var cdOffset = U32(b, eocd + 16);
        if (entryCount > MaxEntries)
        {
            throw PackageException.TooLarge();
        }

        if (cdOffset >= (ulong)b.Length)
        {
            throw PackageException.Corrupt("central dir offset");
        }

        // --- Central directory ---
        var entries = new List<EntryInfo>(entryCount);
        long total = 0;
        // pos is long so that adding header and name lengths cannot overflow before the bounds
        // check.
        long pos = (long)cdOffset;
        for (int i = 0; i < entryCount; i++)
        {
            if (pos + 46 > b.Length || U32(b, (int)pos) != CentralSig)
            {
                throw PackageException.Corrupt("central header");
            }

            int p = (int)pos;
            int method = U16(b, p + 10);
            long compSize = U32(b, p + 20);
            long uncompSize = U32(b, p + 24);
            int nameLen = U16(b, p + 28);
            int extraLen = U16(b, p + 30);
            int commentLen = U16(b, p + 32);
            long localOffset = U32(b, p + 42);
            if (pos + 46 + nameLen > b.Length)
            {
                throw PackageException.Corrupt("filename");
            }

            var name = System.Text.Encoding.UTF8.GetString(b.Slice(p + 46, nameLen));

            if (!name.EndsWith('/'))   // skip directory entries
            {
                // Checking both sizes keeps the later int casts of CompSize and UncompSize in
                // range, since 256 MB fits an int.
                if (uncompSize > MaxEntrySize || compSize > MaxEntrySize)
                {
                    throw PackageException.TooLarge();
                }

                // The data range is taken from the local header because its name and extra lengths
                // may differ from the central ones.
                int dataStart = LocalPayload(b, localOffset, compSize);
                if (method != 0 && method != 8)
                {
                    throw PackageException.UnsupportedCompression(method);
                }

                if (!PathSafety.IsSafe(name))
                {
                    throw PackageException.UnsafePath(name);
                }

                entries.Add(new EntryInfo(name, method, dataStart, (int)compSize, (int)uncompSize));
                total += uncompSize;
            }

            // Directory entries are skipped but still advance pos by their full header, name,
            // extra and comment length.
            pos += 46 + nameLen + extraLen + commentLen;
        }

        // The total is checked before any entry is extracted, using the sizes the central
        // directory declares.
        if (total > MaxTotalSize)
        {
            throw PackageException.TooLarge();
        }

        return entries;
    }

    private readonly record struct EntryInfo(string Name, int Method, int DataStart, int CompSize, int UncompSize);

    private static int FindEocd(ReadOnlySpan<byte> b)
    {
        // The EOCD lies within the last 64 KiB + 22 bytes (the comment can be up to 65535 bytes).
        int minIdx = Math.Max(0, b.Length - (0x10000 + 22));
        // Scans backwards so the last signature wins; a signature inside the comment is matched
        // only if no real one follows it.
        for (int idx = b.Length - 22; idx >= minIdx; idx--)
        {
            if (U32(b, idx) == EocdSig)
            {
                return idx;
            }
        }

        throw PackageException.NotAZip();
    }

    private static int LocalPayload(ReadOnlySpan<byte> b, long localOffset, long compSize)
    {
        if (localOffset + 30 > b.Length || U32(b, (int)localOffset) != LocalSig)
        {
            throw PackageException.Corrupt("local header");
        }

        int lp = (int)localOffset;
        int nl = U16(b, lp + 26);
        int el = U16(b, lp + 28);
        // Example: localOffset 100, name 8, extra 0 gives data at 138.
        long dataStart = localOffset + 30 + nl + el;
        if (dataStart + compSize > b.Length)
        {
            throw PackageException.Corrupt("entry data range");
        }

        return (int)dataStart;
    }

    /// <summary>Inflates a raw DEFLATE stream, requiring exactly <paramref name="expectedSize"/> bytes of output.</summary>
    private static byte[] Inflate(ReadOnlySpan<byte> input, int expectedSize)
    {
        // An empty entry needs no DEFLATE stream, so zero-byte files pass even with no compressed
        // bytes.
        if (expectedSize == 0)
        {
            return [];
        }

        if (input.IsEmpty)
        {
            throw PackageException.Corrupt("inflate size mismatch");
        }

        using var stream = new MemoryStream(input.ToArray());
        var output = new byte[expectedSize];
        // Output is capped at the declared size; extra compressed data past it is never read.
        ReadExactly(stream, output, expectedSize);
        return output;
    }

    /// <summary>Streams a raw DEFLATE stream into an output stream.</summary>
    private static void InflateTo(ReadOnlyMemory<byte> input, int expectedSize, Stream output)
    {
        if (expectedSize == 0)
        {
            return;
        }

        if (input.IsEmpty)
        {
            throw PackageException.Corrupt("inflate size mismatch");
        }

        using var source = new MemoryStream(input.ToArray(), writable: false);
        // Buffer is capped at 1 MiB so a large entry streams in chunks instead of allocating its
        // full size.
        var buffer = new byte[Math.Min(expectedSize, 1024 * 1024)];
        using var deflate = new DeflateStream(source, CompressionMode.Decompress);
        int written = 0;
        try
        {
            while (written < expectedSize)
            {
                int n = deflate.Read(buffer, 0, Math.Min(buffer.Length, expectedSize - written));
                // Fewer bytes than declared counts as corruption.
                if (n == 0)
                {
                    throw PackageException.Corrupt("inflate size mismatch");
                }

                output.Write(buffer, 0, n);
                written += n;
            }
        }
        catch (InvalidDataException)
        {
            throw PackageException.Corrupt("inflate size mismatch");
        }
    }

    private static void ReadExactly(Stream compressed, byte[] output, int expectedSize)
    {
        using var deflate = new DeflateStream(compressed, CompressionMode.Decompress);
        int totalRead = 0;
        try
        {
            while (totalRead < expectedSize)
            {
                int read = deflate.Read(output, totalRead, expectedSize - totalRead);
                if (read == 0)
                {
                    throw PackageException.Corrupt("inflate size mismatch");
                }

                totalRead += read;
            }
        }
        catch (InvalidDataException)
        {
            throw PackageException.Corrupt("inflate size mismatch");
        }
    }

    // A package's "wallpaper folder" is the shared top folder when every path lies beneath one non-empty
    // top segment and no manifest sits at the root; otherwise the archive root.
    /// <summary>The shared top-level folder of an archive's paths, or null when there isn't exactly one that prefixes everything.</summary>
    public static string? CommonTopFolder(IReadOnlyList<string> names)
    {
        // Empty top segments are dropped, so leading-slash paths do not count as a separate top
        // folder.
        var tops = names.Select(n => n.Split('/')[0]).Where(t => t.Length > 0).Distinct().ToList();
        if (tops.Count != 1 || names.Contains("manifest.json"))
        {
            return null;
        }

        var top = tops[0];
        // A bare name equal to the top folder without a slash fails this test and yields null.
        return names.All(n => n.StartsWith(top + "/", StringComparison.Ordinal)) ? top : null;
    }

    // MARK: - Writing (store mode)

    /// <summary>Builds a zip with every entry stored uncompressed.</summary>
    public static byte[] Archive(IReadOnlyDictionary<string, byte[]> files)
    {
        using var output = new MemoryStream();
        using var centralDir = new MemoryStream();
        var central = new List<(byte[] NameBytes, long LocalOffset, uint Crc, int Size)>();

        // Sorted names make the output byte-identical for the same files.
        foreach (var name in Checksum.Sorted(files.Keys))
        {
            var data = files[name];
            var nameBytes = System.Text.Encoding.UTF8.GetBytes(name);
            uint crc = Crc32(data);
            // Offsets and sizes are cast to uint without checks, so this writer is limited to
            // archives under 4 GiB.
            long localOffset = output.Position;

            W32(output, LocalSig);
            W16(output, 20);                 // version needed
            W16(output, 0);                  // flags
            W16(output, 0);                  // method = stored
            W16(output, 0);                  // time
            W16(output, 0);                  // date
            W32(output, crc);
            W32(output, (uint)data.Length);  // compressed
            W32(output, (uint)data.Length);  // uncompressed
            W16(output, (ushort)nameBytes.Length);
            W16(output, 0);                  // extra len
            output.Write(nameBytes);
            output.Write(data);

            central.Add((nameBytes, localOffset, crc, data.Length));
        }

        foreach (var (nameBytes, localOffset, crc, size) in central)
        {
            W32(centralDir, CentralSig);
            W16(centralDir, 20);             // version made by
            W16(centralDir, 20);             // version needed
            W16(centralDir, 0);              // flags
            W16(centralDir, 0);              // method
            W16(centralDir, 0);              // time
            W16(centralDir, 0);              // date
            W32(centralDir, crc);
            W32(centralDir, (uint)size);
            W32(centralDir, (uint)size);
            W16(centralDir, (ushort)nameBytes.Length);
            W16(centralDir, 0);              // extra len
            W16(centralDir, 0);              // comment len
            W16(centralDir, 0);              // disk start
            W16(centralDir, 0);              // internal attrs
            W32(centralDir, 0);              // external attrs
            W32(centralDir, (uint)localOffset);
            centralDir.Write(nameBytes);
        }

        // The central directory follows all local entries; its start offset goes into the EOCD.
        long cdOffset = output.Position;
        centralDir.Position = 0;
        centralDir.CopyTo(output);
        W32(output, EocdSig);
        W16(output, 0);
        W16(output, 0);
        // Entry counts for this disk and in total; both are the same in a single-disk archive.
        W16(output, (ushort)central.Count);
        W16(output, (ushort)central.Count);
        W32(output, (uint)centralDir.Length);
        W32(output, (uint)cdOffset);
        W16(output, 0);
        return output.ToArray();
    }

    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(i =>
    {
        var c = (uint)i;
        for (int k = 0; k < 8; k++)
        {
            // Reflected polynomial of the zip CRC-32.
            c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        }

        return c;
    }).ToArray();

    /// <summary>The zip CRC-32 (IEEE) of a byte sequence.</summary>
    public static uint Crc32(ReadOnlySpan<byte> data)
    {
        // Starts and ends with all bits inverted, as CRC-32 requires.
        var c = 0xFFFFFFFF;
        foreach (var b in data)
        {
            c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
        }

        return c ^ 0xFFFFFFFF;
    }

    private static ushort U16(ReadOnlySpan<byte> b, int i) => BinaryPrimitives.ReadUInt16LittleEndian(b[i..]);
    private static uint U32(ReadOnlySpan<byte> b, int i) => BinaryPrimitives.ReadUInt32LittleEndian(b[i..]);

    private static void W16(Stream s, ushort v)
    {
        Span<byte> b = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(b, v);
        s.Write(b);
    }

    private static void W32(Stream s, uint v)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(b, v);
        s.Write(b);
    }
}
