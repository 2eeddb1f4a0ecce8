using System.Buffers;
using System.Security.Cryptography;
using System.Text;

namespace Cyvevio.Core.Package;

/// <summary>
/// The PKG's content checksum: "sha256-" + hex(sha256 over each orderable file
/// path UTF-8 bytes, a 0x00 terminator, then that file's bytes), files sorted
/// by the UTF-8 byte comparison of their relative "/"-joined paths — no
/// culture, no case folding.
/// Streaming: 1 MiB chunks, never a whole file in memory.
/// </summary>
public static class Checksum
{
    /// <summary>
    /// Ordinal prefix test: "Content/" or other case variants are not content entries.
    /// </summary>
    private const string Prefix = "content/";
    /// <summary>
    /// 1 MiB, shared as read buffer size and FileStream buffer size.
    /// </summary>
    private const int Chunk = 1 << 20;

    /// <summary>
    /// Over archive entries: only "content/"-prefixed keys count, with the
    /// prefix stripped; metadata/thumbnail/other non-content entries are
    /// ignored entirely (they exist in format v2+, created after sealing).
    /// </summary>
    public static string OfArchive(IReadOnlyDictionary<string, byte[]> archiveFiles) =>
        Of(ContentFiles(archiveFiles));

    /// <summary>The content/-prefixed, prefix-stripped subset of `archiveFiles`.</summary>
    public static Dictionary<string, byte[]> ContentFiles(IReadOnlyDictionary<string, byte[]> archiveFiles) =>
        archiveFiles
            .Where(kv => kv.Key.StartsWith(Prefix, StringComparison.Ordinal))
            .ToDictionary(kv => kv.Key[Prefix.Length..], kv => kv.Value, StringComparer.Ordinal);

    /// <summary>Over a raw directory (an `apply --dir` package).</summary>
    public static string OfDirectory(string packageDirectory)
    {
        // Links and special files are left out by RegularFiles, so they add nothing to the hash.
        var files = DirectoryWalk.RegularFiles(Path.Combine(packageDirectory, "content"));
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[Chunk];
        foreach (var key in Sorted(files.Keys))
        {
            hash.AppendData(Encoding.UTF8.GetBytes(key));
            // The 0x00 separator keeps the path from running into the file bytes; without it
            // "ab"+"c" would hash like "a"+"bc".
            hash.AppendData(new byte[] { 0 });
            using var fs = new FileStream(files[key], FileMode.Open, FileAccess.Read,
                FileShare.Read, Chunk, FileOptions.SequentialScan);
            int read;
            // Loops until Read returns 0; a short read just appends fewer bytes.
            while ((read = fs.Read(buffer, 0, buffer.Length)) > 0)
                hash.AppendData(buffer, 0, read);
        }
        return Finish(hash);
    }

    public static string Of(IReadOnlyDictionary<string, byte[]> contentFiles)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Must stay byte-identical to OfDirectory's sequence so archive and directory forms of one
        // package give the same checksum.
        foreach (var key in Sorted(contentFiles.Keys))
        {
            hash.AppendData(Encoding.UTF8.GetBytes(key));
            hash.AppendData(new byte[] { 0 });
            hash.AppendData(contentFiles[key]);
        }
        return Finish(hash);
    }

    internal static IEnumerable<string> Sorted(IEnumerable<string> keys) =>
        keys.OrderBy(k => k, Utf8Order.Instance);

    private static string Finish(IncrementalHash h) =>
        "sha256-" + Convert.ToHexStringLower(h.GetHashAndReset());

    /// <summary>Bytewise comparison of the paths' UTF-8 encodings.</summary>
    private sealed class Utf8Order : IComparer<string>
    {
        public static readonly Utf8Order Instance = new();
        /// <summary>
        /// Bytewise UTF-8 order can differ from string.CompareOrdinal's UTF-16 order for characters
        /// above the BMP; null sorts like an empty string.
        /// </summary>
        public int Compare(string? a, string? b) =>
            Encoding.UTF8.GetBytes(a ?? "").AsSpan().SequenceCompareTo(Encoding.UTF8.GetBytes(b ?? ""));
    }
}
