/*
 * Checks package validation three ways: ArchiveCheck.Verify on zip bytes, WallpaperPackage.Load on
 * an installed folder, and the Checksum, PathSafety and WebValidator helpers. ManifestJson and
 * Package build a valid manifest and archive, and each refusal case alters it so the expected
 * PackageErrorCode pins which check fires. Folder cases first write a valid folder with Folder and
 * then spoil it. ManifestJson is internal because SealingTests builds its manifests with it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Cyvevio.Core.Package;
using Zip = Cyvevio.Core.Package.ZipArchive;

namespace Cyvevio.Core.Tests;

/// <summary>Package validation: the manifest, the checksum, the entry, for archives and folders.</summary>
public class PackageValidationTests
{
    static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s);

    internal static JsonObject ManifestJson(string type = "web", string entry = "content/index.html", string? checksum = null)
    {
        // The defaults describe a valid web package whose entry is the index.html that Package
        // places under content/.
        var m = new JsonObject
        {
            ["schemaVersion"] = 1, ["id"] = "com.example.rain", ["version"] = "1.2.0", ["title"] = "Rain",
            ["type"] = type, ["entry"] = entry,
        };
        // Without a checksum argument the key is left out, and Verify still accepts the package.
        if (checksum is not null) m["checksum"] = checksum;
        return m;
    }

    /// <summary>
    /// Keys are relative to content/. Checksum.Of hashes these unprefixed names, while archives and
    /// folders store them under content/.
    /// </summary>
    static readonly Dictionary<string, byte[]> Content = new()
    {
        ["index.html"] = Utf8("<html><script src='app.js'></script></html>"),
        ["app.js"] = Utf8("requestAnimationFrame(draw)"),
    };

    static byte[] Package(JsonObject manifest, IReadOnlyDictionary<string, byte[]>? content = null)
    {
        // Builds a new dictionary, so adding manifest.json never touches the shared Content.
        var files = (content ?? Content).ToDictionary(kv => "content/" + kv.Key, kv => kv.Value);
        files["manifest.json"] = Utf8(manifest.ToJsonString());
        return Zip.Archive(files);
    }

    [Fact]
    public void BuiltInArchiveVerifies()
    {
        var checksum = Checksum.Of(Content);
        var result = ArchiveCheck.Verify(Package(ManifestJson(checksum: checksum)));

        Assert.Equal("com.example.rain", result.Manifest.Id);
        Assert.Equal(WallpaperType.Web, result.Manifest.Type);
        // ComputedChecksum equals the declared one because both come from the same content.
        Assert.Equal(checksum, result.ComputedChecksum);
        Assert.Equal(Content["app.js"], result.Files["content/app.js"]);
        // No declared checksum: nothing to compare, the computed one still comes back.
        Assert.Equal(checksum, ArchiveCheck.Verify(Package(ManifestJson())).ComputedChecksum);
    }

    [Fact]
    public void ChecksumHashesContentPathsInUtf8OrderAndFolderAgreesWithArchive()
    {
        // U+FF61 sorts before U+1F600 in UTF-8 bytes but after it in UTF-16 code units.
        var content = new Dictionary<string, byte[]> { ["\U0001F600.txt"] = Utf8("b"), ["\uFF61.txt"] = Utf8("a") };
        // Each file adds its path's UTF-8 bytes, a zero byte, then its data, taken in UTF-8 byte
        // order of the paths. U+FF61 encodes as EF BD A1 and U+1F600 as F0 9F 98 80, so the EF
        // lead byte puts the U+FF61 file first.
        var expected = "sha256-" + Convert.ToHexStringLower(SHA256.HashData(
            [.. Utf8("\uFF61.txt"), 0, .. Utf8("a"), .. Utf8("\U0001F600.txt"), 0, .. Utf8("b")]));

        using var dir = new TempDir();
        foreach (var (name, data) in content) dir.Write("content/" + name, data);
        dir.Write("manifest.json", "{}");
        // manifest.json and thumbnail.png lie outside content/, so they must not change the folder
        // checksum.
        dir.Write("thumbnail.png", "not content");

        Assert.Equal(expected, Checksum.Of(content));
        Assert.Equal(expected, Checksum.OfDirectory(dir.Path));
        // OfArchive takes extracted entries keyed with the content/ prefix and reaches the same
        // hash.
        Assert.Equal(expected, Checksum.OfArchive(Zip.Extract(Package(ManifestJson(), content))));
    }

    /// <summary>
    /// A null id counts as missing, while an empty title gives EmptyField. "content/Index.html"
    /// differs from the real file only in case, so entry lookup is case-sensitive. The wrong
    /// checksum is well-formed but is not the content's hash.
    /// </summary>
    public static TheoryData<string, Func<byte[]>, PackageErrorCode> Refusals() => new()
    {
        { "no manifest", () => Zip.Archive(new Dictionary<string, byte[]> { ["content/index.html"] = Utf8("x") }), PackageErrorCode.MissingManifest },
        { "manifest not JSON", () => Zip.Archive(new Dictionary<string, byte[]> { ["manifest.json"] = Utf8("{ id: ") }), PackageErrorCode.ManifestBadFormat },
        { "no title", () => Package(Without(ManifestJson(), "title")), PackageErrorCode.ManifestFieldMissing },
        { "null id", () => Package(With(ManifestJson(), "id", null)), PackageErrorCode.ManifestFieldMissing },
        { "unknown type", () => Package(ManifestJson(type: "flash")), PackageErrorCode.ManifestBadFormat },
        { "schema 2", () => Package(With(ManifestJson(), "schemaVersion", 2)), PackageErrorCode.UnsupportedSchema },
        { "empty title", () => Package(With(ManifestJson(), "title", "")), PackageErrorCode.EmptyField },
        { "wrong checksum", () => Package(ManifestJson(checksum: "sha256-" + new string('0', 64))), PackageErrorCode.ChecksumMismatch },
        { "entry absent", () => Package(ManifestJson(entry: "content/Index.html")), PackageErrorCode.MissingEntry },
        { "entry unfit for type", () => Package(ManifestJson(type: "hlsl")), PackageErrorCode.ManifestBadFormat },
    };

    /// <summary>
    /// Both helpers change the given object and return it, which is harmless because ManifestJson
    /// builds a new one per call.
    /// </summary>
    static JsonObject Without(JsonObject o, string key) { o.Remove(key); return o; }
    static JsonObject With(JsonObject o, string key, JsonNode? value) { o[key] = value; return o; }

    [Theory]
    [MemberData(nameof(Refusals))]
    public void ArchiveRefused(string why, Func<byte[]> zip, PackageErrorCode code)
    {
        var e = Assert.Throws<PackageException>(() => ArchiveCheck.Verify(zip()));
        Assert.True(code == e.Code, $"{why}: {e.Code}");
    }

    static string Folder(TempDir dir, JsonObject manifest)
    {
        foreach (var (name, data) in Content) dir.Write("content/" + name, data);
        dir.Write("manifest.json", manifest.ToJsonString());
        return dir.Path;
    }

    [Fact]
    public void InstalledFolderLoadsAndResolvesOnlyInsideItself()
    {
        using var dir = new TempDir();
        // The folder's declared checksum matches its content, so Load succeeds.
        var package = WallpaperPackage.Load(Folder(dir, ManifestJson(checksum: Checksum.Of(Content))));

        Assert.Equal("Rain", package.Manifest.Title);
        Assert.Equal(Content["app.js"], File.ReadAllBytes(package.ResolveInside("content/app.js")!));
        // ResolveInside gives null, not an outside path, both for a relative path that climbs out
        // and for an absolute one.
        Assert.Null(package.ResolveInside("content/../../outside.js"));
        Assert.Null(package.ResolveInside("/etc/passwd"));
    }

    /// <summary>
    /// Each case spoils a folder that Folder wrote valid. Rewriting content/app.js breaks the
    /// declared checksum, and the metal type is refused as MadeForMac. A video type paired with an
    /// HTML entry is an unfit pairing.
    /// </summary>
    public static TheoryData<string, Action<TempDir>, PackageErrorCode> FolderRefusals() => new()
    {
        { "no manifest", d => File.Delete(Path.Combine(d.Path, "manifest.json")), PackageErrorCode.MissingManifest },
        { "content changed", d => d.Write("content/app.js", "evil()"), PackageErrorCode.ChecksumMismatch },
        { "made for the Mac", d => d.Write("manifest.json", ManifestJson(type: "metal", entry: "content/app.metal").ToJsonString()), PackageErrorCode.MadeForMac },
        { "entry absent", d => d.Write("manifest.json", ManifestJson(entry: "content/gone.html").ToJsonString()), PackageErrorCode.MissingEntry },
        { "entry outside", d => d.Write("manifest.json", ManifestJson(entry: "../index.html").ToJsonString()), PackageErrorCode.UnsafePath },
        { "entry unfit for type", d => d.Write("manifest.json", ManifestJson(type: "video").ToJsonString()), PackageErrorCode.ManifestBadFormat },
    };

    [Theory]
    [MemberData(nameof(FolderRefusals))]
    public void FolderRefused(string why, Action<TempDir> spoil, PackageErrorCode code)
    {
        using var dir = new TempDir();
        Folder(dir, ManifestJson(checksum: Checksum.Of(Content)));
        spoil(dir);
        var e = Assert.Throws<PackageException>(() => WallpaperPackage.Load(dir.Path));
        Assert.True(code == e.Code, $"{why}: {e.Code}");
    }

    /// <summary>
    /// Accepted paths are relative and slash-separated and may hold spaces and non-ASCII letters.
    /// Rejected are empty, rooted and drive-letter paths, backslashes, '..' and '.' segments, empty
    /// segments, NUL, and segments of fullwidth dots.
    /// </summary>
    [Theory]
    [InlineData("content/a b.png", true)]
    [InlineData("content/ünïcode/app.js", true)]
    [InlineData("", false)]
    [InlineData("/etc/passwd", false)]
    [InlineData("C:/Windows/x", false)]
    [InlineData("content\\x.js", false)]
    [InlineData("content/../../x", false)]
    [InlineData("content/./x", false)]
    [InlineData("content//x", false)]
    [InlineData("content/x\u0000.js", false)]
    [InlineData("content/\uFF0E\uFF0E/x", false)]
    public void PathSafetyRule(string path, bool safe) => Assert.Equal(safe, PathSafety.IsSafe(path));

    [Fact]
    public void WebScanWarnsPerFileAndSkipsNonSource()
    {
        using var dir = new TempDir();
        dir.Write("content/index.html", "<script>fetch('https://api.example/x'); fetch('y')</script>");
        // The upper-case .JS extension is still scanned, and its warning names the file without
        // its lib/ folder.
        dir.Write("content/lib/app.JS", "const f = new Function('return 1');");
        // photo.png holds eval text but is not a source file, so it yields no warning.
        dir.Write("content/photo.png", "eval(atob('x'))");

        Assert.Equal(
            ["index.html: uses fetch()", "index.html: references an https:// URL", "app.JS: builds code with new Function()"],
            WebValidator.Scan(dir.Path));
    }
}
