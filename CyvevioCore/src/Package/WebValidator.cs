namespace Cyvevio.Core.Package;

/// <summary>
/// Heuristic scan of web wallpaper source for network / eval usage. Warnings only — wallpapers may
/// legitimately fetch data, so this informs rather than blocks.
/// </summary>
public static class WebValidator
{
    /// <summary>Pure: the warnings found in one file's text, each prefixed with its <paramref name="filename"/>.</summary>
    public static List<string> Warnings(string source, string filename)
    {
        // Substring matching, so a pattern inside a comment or string literal also counts. One
        // warning per pattern per file, however often it occurs.
        return Patterns
            .Where(p => source.Contains(p.Pattern, StringComparison.Ordinal))
            .Select(p => $"{filename}: {p.Reason}")
            .ToList();
    }

    /// <summary>Scans every HTML/JS/CSS file under a package directory.</summary>
    public static List<string> Scan(string packageDirectory)
    {
        var files = DirectoryWalk.RegularFiles(Path.Combine(packageDirectory, "content"));
        var warnings = new List<string>();
        // Sorted order keeps the warning list stable across runs and file systems.
        foreach (var relative in Checksum.Sorted(files.Keys))
        {
            if (!Scanned.Contains(Path.GetExtension(relative)))
            {
                continue;
            }

            string source;
            try
            {
                // A file that cannot be read is skipped silently rather than failing the whole
                // scan.
                source = File.ReadAllText(files[relative]);
            }
            catch (IOException)
            {
                continue;
            }

            // Only the file name is used as prefix, so two files with the same name in different
            // folders give indistinguishable warnings.
            warnings.AddRange(Warnings(source, Path.GetFileName(relative)));
        }

        return warnings;
    }

    private static readonly (string Pattern, string Reason)[] Patterns =
    [
        ("fetch(", "uses fetch()"),
        ("XMLHttpRequest", "uses XMLHttpRequest"),
        ("WebSocket", "opens a WebSocket"),
        ("EventSource", "uses server-sent events"),
        ("importScripts", "uses importScripts"),
        ("http://", "references an http:// URL"),
        ("https://", "references an https:// URL"),
        ("eval(", "uses eval()"),
        ("new Function(", "builds code with new Function()"),
        ("atob(", "decodes base64 (possible obfuscation)"),
    ];

    /// <summary>
    /// Case-insensitive, so ".JS" and ".Html" are scanned too.
    /// </summary>
    private static readonly HashSet<string> Scanned =
        new(StringComparer.OrdinalIgnoreCase) { ".html", ".htm", ".js", ".mjs", ".css" };
}
