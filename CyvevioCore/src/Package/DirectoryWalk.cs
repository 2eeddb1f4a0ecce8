namespace Cyvevio.Core.Package;

/// <summary>
/// The ONE nofollow file-tree walker for raw package directories. Callers say
/// WHAT to do with each entry; this says HOW to walk, and never follows links:
/// symlinks are reported as links and never descended. DirectoryInfo metadata
/// is captured once per entry from the enumeration result itself.
/// </summary>
public static class DirectoryWalk
{
    public readonly record struct Entry(string Path, string FullPath, FileAttributes Attributes)
    {
        /// <summary>
        /// Reparse points count as links and are checked first, so a linked directory is never
        /// directory or file.
        /// </summary>
        public bool IsLink => Attributes.HasFlag(FileAttributes.ReparsePoint);
        public bool IsDirectory => !IsLink && Attributes.HasFlag(FileAttributes.Directory);
        public bool IsRegularFile =>
            !IsLink && !Attributes.HasFlag(FileAttributes.Directory) &&
            !Attributes.HasFlag(FileAttributes.Device);
    }

    private static readonly EnumerationOptions Everything = new()
    {
        RecurseSubdirectories = false,
        AttributesToSkip = FileAttributes.None, // links/hidden included
        IgnoreInaccessible = false,
        ReturnSpecialDirectories = false,
    };

    /// <summary>
    /// Pre-order (parents before children), entries within a directory in
    /// enumeration order, hidden included, nothing skipped — links included
    /// and never descended into.
    /// </summary>
    public static List<Entry> Entries(string dir)
    {
        var root = new DirectoryInfo(dir);
        // A missing root, or a root that is itself a link, yields an empty list rather than
        // throwing.
        if (!root.Exists || root.Attributes.HasFlag(FileAttributes.ReparsePoint))
            return [];
        var output = new List<Entry>();
        Walk(root, "", output);
        return output;
    }

    /// <summary>
    /// Just the regular files as relative "/"-joined path -> on-disk path:
    /// links and any other special entries are excluded; the caller decides
    /// how to react to links.
    /// </summary>
    public static Dictionary<string, string> RegularFiles(string dir) =>
        Entries(dir).Where(e => e.IsRegularFile).ToDictionary(e => e.Path, e => e.FullPath, StringComparer.Ordinal);

    private static void Walk(DirectoryInfo dir, string prefix, List<Entry> output)
    {
        foreach (var e in dir.EnumerateFileSystemInfos("*", Everything))
        {
            // Relative paths always use "/" regardless of platform separator, matching the
            // checksum's path rule.
            var rel = prefix.Length == 0 ? e.Name : prefix + "/" + e.Name;
            var entry = new Entry(rel, e.FullName, e.Attributes);
            output.Add(entry);
            if (entry.IsDirectory) Walk((DirectoryInfo)e, rel, output);
        }
    }
}
