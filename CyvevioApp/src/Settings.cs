using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cyvevio.Core.Schedule;
using Cyvevio.Core.Stills;

namespace Cyvevio.App;

/// <summary>Per-user app state, kept as one JSON file in the data folder.</summary>
internal sealed class Settings
{
    /// <summary>Enums are written as their names. Save writes settings.json.tmp
    /// and renames, so a crash mid-write can only cost the last save; Load
    /// copies an unreadable settings.json aside instead of letting the next
    /// save overwrite it blind. <see cref="SaveSoon"/> marks the file dirty
    /// and <see cref="FlushIfDue"/> writes it a second later.</summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// Null means no save is pending; SaveSoon sets it only when it is null, so repeated calls do
    /// not push the write further back.
    /// </summary>
    private DateTime? _saveDue;

    /// <summary>The file beside the ".scr" ("TallaRia.scr.app") that records
    /// the app's own folder (see ResolveAppFolder).</summary>
    internal const string ScrAppFolderFile = "TallaRia.scr.app";

    public string CurrentId { get; set; }
    public Cyvevio.Core.Power.BatteryBehavior Battery { get; set; } = Cyvevio.Core.Power.BatteryBehavior.Pause;
    public bool ReactToMusic { get; set; } = true;
    public bool Frozen { get; set; }

    public bool WelcomeShown { get; set; }
    public int OnboardingVersion { get; set; }
    public bool OnboardingSoundMuted { get; set; }
    public string? Language { get; set; }
    public bool RotationEnabled { get; set; }
    public bool RotationFavoritesOnly { get; set; }
    public int RotationMinutes { get; set; } = 15;
    public bool DesktopMenu { get; set; } = true;
    public bool ScheduleEnabled { get; set; }
    public List<ScheduleEntry> ScheduleEntries { get; set; } = [];
    public string? UpdateFeed { get; set; }
    public string? BackendUrl { get; set; }
    public string? CatalogUrl { get; set; }
    public bool ShareUsageCount { get; set; } = true;

    public string? LibrarySealedFor { get; set; }

    /// <summary>The wallpaper chosen as the screen saver.</summary>
    public string? ScreenSaverId { get; set; }

    public double AudioSensitivity { get; set; }

    public bool MatchDesktop { get; set; }

    public Dictionary<string, string> DesktopOriginals { get; set; } = [];
    public List<string> Quarantined { get; set; } = [];
    public List<string> Starred { get; set; } = [];
    public Dictionary<string, string> CatalogSources { get; set; } = [];
    /// <summary>
    /// AddedBuiltIns has no initializer, so it stays null unless settings.json holds it.
    /// </summary>
    public HashSet<string> AddedBuiltIns { get; set; }
    public Dictionary<string, string> Assignments { get; set; } = [];
    public List<Cyvevio.Core.Stills.Playlist> Playlists { get; set; } = [];
    public Dictionary<string, PlaylistState> PlaylistStates { get; set; } = [];
    public Dictionary<string, Dictionary<string, JsonElement>> Configs { get; set; } = [];

    /// <summary>Where this install's data lives; defaults to the user's local
    /// application data folder and is redirected with <see cref="UseFolder"/>.</summary>
    public static string Folder { get; private set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TallaRia");

    internal static void UseFolder(string dir) => Folder = Path.GetFullPath(dir);

    /// <summary>The folder this running build's files come from; when run as the
    /// ".scr", the folder recorded beside it, if that still exists.</summary>
    public static string AppFolder { get; } = ResolveAppFolder();
    private static string ResolveAppFolder()
    {
        var exe = Environment.ProcessPath;
        var own = Path.GetDirectoryName(exe) ?? AppContext.BaseDirectory;
        // A ".scr" may run from the data folder, where the app's other files are not; the recorded
        // folder leads back to them. A missing or stale record falls back to the executable's own
        // folder.
        if (exe?.EndsWith(".scr", StringComparison.OrdinalIgnoreCase) == true)
        {
            try
            {
                var recorded = File.ReadAllText(Path.Combine(own, ScrAppFolderFile)).Trim();
                if (Directory.Exists(recorded)) return recorded;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return own;
    }
    private static string FilePath => Path.Combine(Folder, "settings.json");

    public static Settings Load()
    {
        byte[] raw;
        // A missing file or folder is a first run and gives plain defaults. Other read errors also
        // give defaults, but record LoadProblem.
        try { raw = File.ReadAllBytes(FilePath); }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        { return new Settings(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return new Settings { LoadProblem = ex.Message }; }
        // A Windows editor may write a byte-order mark, which a byte-based JSON
        // reader refuses; ignoring it rather than calling the file corrupt.
        var span = (ReadOnlySpan<byte>)raw;
        // Only a UTF-8 byte-order mark is skipped; any other encoding still fails to parse.
        if (span.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) span = span[3..];
        try
        { return JsonSerializer.Deserialize<Settings>(span, Json) ?? new Settings(); }
        catch (JsonException error)
        {
            // Keep the bad file so nothing is lost, under a name that cannot be
            // mistaken for settings.json; the next save then starts a fresh one.
            var backup = Path.Combine(Folder, $"settings.unreadable-{DateTime.Now:yyyyMMdd-HHmmss}.json");
            try { File.Copy(FilePath, backup, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { backup = "(not kept)"; }
            return new Settings { LoadProblem = "settings.json unreadable (" + error.Message + "); kept as " + backup };
        }
    }

    /// <summary>Set when settings.json could not be read (read error or parse
    /// error); Load returns defaults rather than crash.</summary>
    [JsonIgnore]
    public string? LoadProblem { get; private init; }

    /// <summary>Marks the file dirty; <see cref="FlushIfDue"/> writes it once a
    /// second has passed.</summary>
    public void SaveSoon() => _saveDue ??= DateTime.UtcNow + TimeSpan.FromSeconds(1);

    /// <summary>Writes the file if a SaveSoon is pending and its second is up.</summary>
    public void FlushIfDue() { if (_saveDue is { } due && DateTime.UtcNow >= due) Save(); }

    public void Save()
    {
        // The pending mark is cleared before writing, so a write that throws is not retried by
        // FlushIfDue.
        _saveDue = null;
        Directory.CreateDirectory(Folder);
        var tmp = FilePath + ".tmp";
        File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(this, Json));
        // The rename replaces settings.json in one step, so readers see either the old file or the
        // new one, never a half-written file.
        File.Move(tmp, FilePath, true);
    }
}
