using System.Net.Http;

namespace Cyvevio.App.UI.Store;

/// <summary>Preview clips of catalog items: downloaded to the cache on the
/// first miss, played from the local file after.</summary>
internal static class PreviewVideos
{
    private const long MaxBytes = 400L * 1024 * 1024;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };
    private static readonly HashSet<string> Fetching = [];

    private static string Folder => Path.Combine(Settings.Folder, "Cache", "Previews");

    /// <summary>A card's clip and its on-disk name: the catalog item id
    /// (stable) and the clip's own stem (re-recorded when a version changes).</summary>
    public static string Key(UiCatalogItem item, Uri clip) =>
        "catalog." + item.Id + "." + Path.GetFileNameWithoutExtension(clip.AbsolutePath);

    /// <summary>The HTTPS clip a catalog item carries, if that is what it is.</summary>
    public static Uri? Clip(UiCatalogItem item) =>
        item.PreviewUrl is { } url && Uri.TryCreate(url, UriKind.Absolute, out var clip) && clip.Scheme == Uri.UriSchemeHttps
            ? clip : null;

    /// <summary>Play locally if the clip is on disk, else nothing — the caller
    /// starts fetching for next time.</summary>
    public static string? LocalPath(string key)
    {
        var path = Path.Combine(Folder, key + ".mp4");
        return File.Exists(path) ? path : null;
    }

    /// <summary>Download a clip into the cache folder, at most once per key,
    /// and keep the folder under 400 MB by taking the oldest off. Best-effort:
    /// a failed fetch leaves the placeholder, nothing else moves.</summary>
    public static async Task FetchAsync(string key, Uri url)
    {
        // The add to Fetching is the once-per-key guard. A second call while the first download is
        // running returns at once, and the finally block frees the key whether the fetch succeeds
        // or fails.
        if (LocalPath(key) != null || !Fetching.Add(key))
        {
            return;
        }
        var dest = Path.Combine(Folder, key + ".mp4");
        // Data is written to a .part file and moved into place only after the full copy, so
        // LocalPath never sees a half-written clip.
        var part = dest + ".part";
        try
        {
            Directory.CreateDirectory(Folder);
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            await using (var input = await response.Content.ReadAsStreamAsync())
            await using (var output = File.Create(part))
            {
                await input.CopyToAsync(output);
            }
            File.Move(part, dest, overwrite: true);
            // Pruning runs after the move, so the new clip counts toward the limit. Being the
            // newest, it is the last to go.
            Prune();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            try
            {
                File.Delete(part);
            }
            catch (IOException)
            {
            }
        }
        finally
        {
            Fetching.Remove(key);
        }
    }

    /// <summary>Newest kept, under 400 MB: whatever is left beyond that goes.</summary>
    private static void Prune()
    {
        try
        {
            // Only .mp4 files count toward the limit, so leftover .part files are neither counted
            // nor deleted.
            var files = new DirectoryInfo(Folder).GetFiles("*.mp4").OrderByDescending(f => f.LastWriteTimeUtc).ToList();
            long total = 0;
            foreach (var file in files)
            {
                total += file.Length;
                // The total keeps growing after the limit is passed, so every older file beyond it
                // is deleted, not just one.
                if (total > MaxBytes)
                {
                    file.Delete();
                }
            }
        }
        catch (IOException)
        {
        }
    }
}
