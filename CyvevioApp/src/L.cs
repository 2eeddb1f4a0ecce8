using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Cyvevio.Core.Package;
using Cyvevio.Platform.Shell;
using Cyvevio.Render;

namespace Cyvevio.App;

// The only user-visible strings the app builds itself: a table per language, loaded from
// the embedded .strings resources.

internal static partial class L
{
    // The UI's language: follows the system but doesn't track it live. "en" or "pt-BR".
    public static string Language { get; private set; } = Resolve(null);

    /// <summary>
    /// Switching reloads both tables; Language is set last, so the early return only skips once the
    /// tables already match.
    /// </summary>
    public static void Use(string choice)
    {
        var lang = Resolve(choice);
        if (lang == Language) return;
        Table = Load(lang);
        MacTable = Load("mac." + lang);
        Language = lang;
    }

    private static string Resolve(string? choice)
        => choice is "en" or "pt-BR" ? choice : Dialogs.PrefersPortuguese() ? "pt-BR" : "en";

    /// <summary>
    /// Volatile so a reader on another thread sees a replaced table whole rather than a stale
    /// reference.
    /// </summary>
    private static volatile Dictionary<string, string> Table = Load(Language);
    private static volatile Dictionary<string, string> MacTable = Load("mac." + Language);

    private static readonly Dictionary<string, string> Fallback = Load("en"), MacFallback = Load("mac.en");

    /// <summary>
    /// Lookup order: current language, its mac table, then English and mac English, and finally the
    /// key itself, so a missing string shows its key instead of failing.
    /// </summary>
    public static string S(string key) => Table.GetValueOrDefault(key) ?? MacTable.GetValueOrDefault(key) ?? Fallback.GetValueOrDefault(key) ?? MacFallback.GetValueOrDefault(key) ?? key;

    // `%@` and `%d` only, in order, wherever the sentence puts them: positional arguments only.
    public static string F(string key, params object[] args)
    {
        var s = S(key);
        var at = 0;
        foreach (var arg in args)
        {
            // Searching from after the last inserted text keeps a %@ or %d inside an argument from
            // being replaced by a later argument.
            var m = Placeholder().Match(s, at);
            // Extra arguments beyond the placeholders are dropped; leftover placeholders stay in
            // the text.
            if (!m.Success) break;
            var text = Convert.ToString(arg, CultureInfo.InvariantCulture) ?? "";
            s = s[..m.Index] + text + s[(m.Index + m.Length)..];
            at = m.Index + text.Length;
        }
        return s;
    }

    // The text for a package refusal: its code looked up in the catalogue, with the
    // exception's own message when the catalogue has no entry for it.
    public static string Error(Exception e) => e switch
    {
        PackageException p when Table.ContainsKey("win.pkg." + p.Code) || Fallback.ContainsKey("win.pkg." + p.Code) => F("win.pkg." + p.Code, p.Arg ?? ""),
        PackageException => e.Message,
        ShaderRejectedException => F("win.pkg.ShaderRejected", e.Message),
        _ => e.Message,
    };

    private static Dictionary<string, string> Load(string lang)
    {
        using var ms = Assembly.GetExecutingAssembly().GetManifestResourceStream("Strings." + lang + ".strings");
        // A missing resource gives an empty table, so lookups fall through to the fallbacks.
        if (ms is null) return [];
        var text = new StreamReader(ms).ReadToEnd();
        return Entry().Matches(text).ToDictionary(m => m.Groups[1].Value, m => Unescape(m.Groups[2].Value));
    }

    /// <summary>
    /// Backslash pairs are replaced last, so the earlier replacements match only escaped quotes and
    /// newlines.
    /// </summary>
    private static string Unescape(string s) => s.Replace("\\\"", "\"").Replace("\\n", "\n").Replace("\\\\", "\\");

    [GeneratedRegex("%@|%l{0,2}d")]
    private static partial Regex Placeholder();

    /// <summary>
    /// Matches lines of the form "key" = "value"; with backslash escapes allowed inside either
    /// quoted part.
    /// </summary>
    [GeneratedRegex("^\"((?:[^\"\\\\]|\\\\.)*)\"\\s*=\\s*\"((?:[^\"\\\\]|\\\\.)*)\"\\s*;", RegexOptions.Multiline)]
    private static partial Regex Entry();
}
