/*
 * Reads developer and UI-testing switches from the command line, falling back to environment
 * variables, into static properties. Parse must run before any of them are read; until then they
 * keep their defaults: false, null, an empty Import list and a ShotDelay of 4.
 */
using System.Text.Json;

namespace Cyvevio.App.UI;

internal static class UiDev
{
    public static bool UiOnly { get; private set; }
    public static string? Page { get; private set; }
    public static string? DataDir { get; private set; }
    public static (int Width, int Height)? Size { get; private set; }
    public static string? Shot { get; private set; }

    public static void Parse(string[] args)
    {
        // Looks for "--name=value" first, then a bare "--name", which yields "1", then a non-empty
        // environment variable, and returns null if none of these is present.
        static string? Get(string name, string env, string[] args)
        {
            var a = args.FirstOrDefault(x => x.StartsWith("--" + name + "=", StringComparison.Ordinal));
            // Skips the two dashes, the name and the equals sign; for "--ui-size=800x600" that is
            // 7 + 3 = 10 characters, leaving "800x600".
            if (a is not null) return a[(name.Length + 3)..];
            if (args.Contains("--" + name)) return "1";
            var e = Environment.GetEnvironmentVariable(env);
            if (!string.IsNullOrEmpty(e)) return e;
            return null;
        }

        var on = Get("ui-only", "CYVEVIO_UI_ONLY", args);
        // Only an exact "1" or "true" turns this on, so "True" leaves it off.
        UiOnly = on is "1" or "true";
        Page = Get("ui-page", "CYVEVIO_UI_PAGE", args);
        var d = Get("data", "CYVEVIO_DATA_DIR", args);
        DataDir = d is null ? null : Environment.ExpandEnvironmentVariables(d);
        // UI-only runs without an explicit data directory get a fixed subfolder under local
        // application data.
        if (UiOnly && DataDir is null)
            DataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TallaRia-ui");

        var size = Get("ui-size", "CYVEVIO_UI_SIZE", args)?.Split('x');
        // The value needs exactly two parts that both parse as integers; "800x600x2" leaves Size
        // null.
        if (size is { Length: 2 }
            && int.TryParse(size[0], out int w) && int.TryParse(size[1], out int h))
            Size = (w, h);

        // Splits on semicolons and drops blank parts, so "a; ;b" becomes ["a", "b"].
        Import = (Get("ui-import", "CYVEVIO_UI_IMPORT", args) ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        Shot = Get("ui-shot", "CYVEVIO_UI_SHOT", args);
        // Uses the invariant culture so "2.5" parses the same under any locale; a missing or
        // unparseable value keeps the default of 4.
        if (double.TryParse(Get("ui-shot-delay", "CYVEVIO_UI_SHOT_DELAY", args),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d2)) ShotDelay = d2;
    }

    /// <summary>
    /// Matches any argument starting with "--", not only the switches Parse recognizes.
    /// </summary>
    public static bool IsDevArg(string a) => a.StartsWith("--", StringComparison.Ordinal);

    public static IReadOnlyList<string> Import { get; private set; } = Array.Empty<string>();

    public static double ShotDelay { get; private set; } = 4;
}
