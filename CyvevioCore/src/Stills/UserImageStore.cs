/*
 * Keeps a folder of user-imported stills plus a JSON index that the constructor loads into memory
 * once. Import checks each file's extension, size and probed dimensions, then names it by a hash
 * of its content. Re-importing the same bytes therefore returns the existing entry, and the index
 * is saved once per batch. Remove and Rename save after each change. Image copies and index writes
 * both go to a .tmp file that is then moved over the target.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cyvevio.Core.Package;

namespace Cyvevio.Core.Stills;

/// A still the user added from the machine.
public sealed record UserImage
{
    [JsonPropertyName("id")] public required string Id { get; init; }
    [JsonPropertyName("title")] public required string Title { get; init; }
    [JsonPropertyName("file")] public required string File { get; init; }
    [JsonPropertyName("added"), JsonConverter(typeof(SwiftDateConverter))] public DateTimeOffset Added { get; init; }
    [JsonPropertyName("width")] public int Width { get; init; }
    [JsonPropertyName("height")] public int Height { get; init; }
}

public sealed class UserImageException(UserImageError kind, string name, string? detail) : Exception
{
    public UserImageError Kind { get; } = kind;
    public string Name { get; } = name;
    public string? Detail { get; } = detail;
}

public sealed class UserImageStore
{
    public const string IdPrefix = "user.image.";
    /// <summary>
    /// 200 &lt;&lt; 20 = 209,715,200 bytes (200 MiB).
    /// </summary>
    public const long MaxBytes = 200L << 20;

    readonly string _root;
    /// <summary>
    /// Returns pixel dimensions. A null result or any exception makes the file Unreadable.
    /// </summary>
    readonly Func<string, (int Width, int Height)?> _probe;
    readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Newest first, because each import inserts at the front.
    /// </summary>
    List<UserImage> _images = [];

    public static bool IsUserImage(string id) => id.StartsWith(IdPrefix, StringComparison.Ordinal);

    string IndexPath => Path.Combine(_root, "index.json");

    public IReadOnlyList<UserImage> Images => _images;

    public UserImageStore(string root, Func<string, (int Width, int Height)?> probe, Func<DateTimeOffset>? now = null)
    {
        _root = root;
        _probe = probe;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        // Created before Load and before any copy, so both have a folder to use. Does nothing if
        // the folder already exists.
        Directory.CreateDirectory(root);
        Load();
    }

    public string Root => _root;

    public UserImage? Find(string id) => _images.FirstOrDefault(i => i.Id == id);

    public string? PathOf(string id) => Find(id) is { } image ? Path.Combine(_root, image.File) : null;

    /// Copies each file in, reporting per-file failures rather than stopping.
    /// A file already in the list is returned as is and counted, never as an error.
    public (IReadOnlyList<UserImage> Added, int AlreadyImported, IReadOnlyList<UserImageException> Errors)
        Import(IEnumerable<string> paths)
    {
        var added = new List<UserImage>();
        var errors = new List<UserImageException>();
        // Counts files whose content hash was already in the list, including a repeat within the
        // same batch.
        var previously = 0;
        foreach (var path in paths)
        {
            try
            {
                var before = _images.Count;
                added.Add(ImportFile(path));
                // ImportFile returns an existing entry without inserting it, so an unchanged count
                // marks a duplicate.
                if (_images.Count == before) previously++;
            }
            catch (UserImageException error) { errors.Add(error); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            { errors.Add(new UserImageException(UserImageError.Unreadable, Path.GetFileName(path), error.Message)); }
        }
        // One rewrite for the whole batch, only when something new was added.
        if (added.Count > previously) Save();
        return (added, previously, errors);
    }

    UserImage ImportFile(string path)
    {
        var name = Path.GetFileName(path);
        var extension = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        if (!WallpaperTypes.ImageExtensions.Contains(extension))
            throw new UserImageException(UserImageError.Unsupported, name, null);
        // Size is checked before probing or hashing, so oversized files are never read.
        if (new FileInfo(path).Length > MaxBytes)
            throw new UserImageException(UserImageError.TooLarge, name, null);

        (int Width, int Height) size;
        // A null probe result becomes Unreadable without detail. That exception is rethrown as is,
        // while any other failure is wrapped with its message.
        try { size = _probe(path) ?? throw new UserImageException(UserImageError.Unreadable, name, null); }
        catch (UserImageException) { throw; }
        catch (Exception error) { throw new UserImageException(UserImageError.Unreadable, name, error.Message); }
        if (size.Width <= 0 || size.Height <= 0)
            throw new UserImageException(UserImageError.Unreadable, name, null);

        // The id depends only on the bytes, so the same picture under another name maps to the
        // first entry and keeps its title.
        var hash = Hash(path);
        var id = IdPrefix + hash;
        var existing = Find(id);
        if (existing is not null) return existing;

        // For example, photo.JPEG is stored as the 12-character hash plus .jpg.
        var stored = hash + "." + (extension == "jpeg" ? "jpg" : extension);
        var destination = Path.Combine(_root, stored);
        var staged = destination + ".tmp";
        // Copying to .tmp and then moving means the final name never points at a partly copied
        // file.
        File.Copy(path, staged, overwrite: true);
        File.Move(staged, destination, overwrite: true);

        // A name like ".png" has an empty stem, so the full name becomes the title.
        var stem = Path.GetFileNameWithoutExtension(path);
        var image = new UserImage
        {
            Id = id,
            Title = stem.Length == 0 ? name : stem,
            File = stored,
            Added = _now(),
            Width = size.Width,
            Height = size.Height,
        };
        // Only the in-memory list changes here. Import writes the index afterwards.
        _images.Insert(0, image);
        return image;
    }

    public void Remove(IEnumerable<string> ids)
    {
        var set = ids.ToHashSet();
        // A failed delete is ignored, so the entry still leaves the index while its file may
        // remain on disk.
        foreach (var image in _images.Where(i => set.Contains(i.Id)))
        {
            try { File.Delete(Path.Combine(_root, image.File)); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        _images.RemoveAll(i => set.Contains(i.Id));
        // Saves even when no id matched.
        Save();
    }

    public void Rename(string id, string title)
    {
        var trimmed = title.Trim();
        var index = _images.FindIndex(x => x.Id == id);
        // Blank titles and unknown ids are ignored without a save.
        if (trimmed.Length == 0 || index < 0) return;
        _images[index] = _images[index] with { Title = trimmed };
        Save();
    }

    void Load()
    {
        try
        {
            var loaded = JsonSerializer.Deserialize<List<UserImage>>(File.ReadAllBytes(IndexPath)) ?? [];
            // Entries that fail the path check, contain '/', or whose file is gone are dropped in
            // memory only. The index on disk keeps them until the next Save.
            _images = loaded.Where(i =>
                PathSafety.IsSafe(i.File) && !i.File.Contains('/') && File.Exists(Path.Combine(_root, i.File))).ToList();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        { _images = []; }
    }

    void Save()
    {
        var staged = IndexPath + ".tmp";
        // The new index is written in full to .tmp and then moved over the old one, which is
        // replaced whole.
        File.WriteAllBytes(staged, JsonSerializer.SerializeToUtf8Bytes(_images));
        File.Move(staged, IndexPath, overwrite: true);
    }

    /// First 12 hex of the byte content's SHA-256.
    public static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        // Keeps 12 of the 64 hex characters, 48 bits of the digest, lowercased for use in ids and
        // file names.
        return Convert.ToHexString(SHA256.HashData(stream))[..12].ToLowerInvariant();
    }
}
