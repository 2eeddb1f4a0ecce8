using System.Text;

namespace Cyvevio.Core.Package;

/// <summary>
/// The one rule for a relative path inside a package: "/"-separated, never leaving the root.
/// </summary>
public static class PathSafety
{
    /// <summary>
    /// False for what <see cref="PackageErrorCode.UnsafePath"/> names: empty, absolute (a leading
    /// "/" or a drive), a backslash, a NUL or other control character, an empty, "." or ".."
    /// segment — also once compatibility forms are folded (NFKC), so "．．" can't hide "..".
    /// </summary>
    public static bool IsSafe(string path) =>
        Check(path) && (path.IsNormalized(NormalizationForm.FormKC) || Check(path.Normalize(NormalizationForm.FormKC)));

    private static bool Check(string path)
    {
        if (path.Length == 0 || path[0] == '/' || path.Contains('\\') || path.Contains(':')) return false;
        if (path.Any(char.IsControl)) return false;
        return path.Split('/').All(s => s is not ("" or "." or ".."));
    }
}
