using System.Text.RegularExpressions;

namespace Cyvevio.Core.Licensing;

/// Log tail prepared for diagnostic upload; user paths and the user name are scrubbed.
public static partial class LogUpload
{
    /// Upload cap; longer files upload their newest tail.
    public const int MaxBytes = 524_288;

    /// Log files collected from the folder.
    public static readonly string[] Files = { "cyvevio.log", "cyvevio.previous.log", "screensaver.log" };

    /// user folder → …
    [GeneratedRegex(@"([A-Za-z]:[\\/]Users[\\/])[^\\/\r\n""'<>|:*?]+", RegexOptions.IgnoreCase)]
    private static partial Regex UserPath();

    public static string Scrub(string text, string? userName = null)
    {
        // The drive and Users prefix are kept; only the folder name after it is replaced.
        text = UserPath().Replace(text, "$1…");
        // Names shorter than 4 characters are left alone. Matches must not sit inside a longer
        // word.
        if (userName is { Length: >= 4 })
            text = Regex.Replace(text, @"(?<![\w])" + Regex.Escape(userName) + @"(?![\w])", "…",
                RegexOptions.IgnoreCase);
        return text;
    }

    /// Newest <paramref name="max"/> bytes, resumed at a line boundary; <paramref name="dropped"/>
    /// is added to the marker when the caller already skipped bytes while reading.
    public static string Tail(byte[] bytes, int max = MaxBytes, long dropped = 0)
    {
        if (bytes.Length <= max && dropped == 0) return System.Text.Encoding.UTF8.GetString(bytes);
        // For 600,000 bytes and max 524,288, start is 75,712.
        var start = Math.Max(0, bytes.Length - max);
        var nl = Array.IndexOf(bytes, (byte)'\n', start);
        // The cut moves forward to just past the next newline, unless that newline is the final
        // byte.
        if (nl >= 0 && nl < bytes.Length - 1) start = nl + 1;
        // The marker counts bytes dropped both by the caller and here. With dropped 0 and a
        // newline at 75,800, it reports 75,801.
        return $"[cut: first {dropped + start} bytes dropped]\n" +
               System.Text.Encoding.UTF8.GetString(bytes, start, bytes.Length - start);
    }

    /// Load ≤ 512 KB of each known file, already scrubbed; missing or empty → absent.
    /// Tails only (plus a margin) are read.
    public static Dictionary<string, string> Collect(string folder, string? userName)
    {
        // The read keeps an extra 4,096 bytes, so that after Tail drops the partial first line
        // close to MaxBytes remain.
        var cap = MaxBytes + 4096; // margin: Tail resumes at a line boundary
        var result = new Dictionary<string, string>();
        foreach (var name in Files)
        {
            var path = System.IO.Path.Combine(folder, name);
            if (!System.IO.File.Exists(path)) continue;
            using var fs = new System.IO.FileStream(
                path, System.IO.FileMode.Open, System.IO.FileAccess.Read,
                System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete);
            var skip = Math.Max(0, fs.Length - cap);
            fs.Seek(skip, System.IO.SeekOrigin.Begin);
            using var ms = new System.IO.MemoryStream();
            fs.CopyTo(ms);
            // A file that exists but is empty is left out of the result.
            if (ms.Length == 0) continue;
            result[name] = Scrub(Tail(ms.ToArray(), MaxBytes, skip), userName);
        }
        return result;
    }
}
