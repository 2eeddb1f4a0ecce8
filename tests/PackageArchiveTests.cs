/*
 * Round-trips folders through the package zip writer and reader, then feeds the reader archives it
 * must refuse. Archives come from Zip.Archive or, for input from other tools, from the framework's
 * ZipArchive with deflated entries. Central and the U16/U32 writers patch fields of a cloned copy
 * at offsets fixed by the zip format, so each refusal case starts from a valid archive and breaks
 * one field. Every refusal goes through both ExtractTo, which writes to a temporary folder, and
 * Extract, which reads into memory, and both must report the same PackageErrorCode.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using Cyvevio.Core.Package;
using Zip = Cyvevio.Core.Package.ZipArchive;

namespace Cyvevio.Core.Tests;

/// <summary>Package archives: export (Archive) and import (Extract / ExtractTo / CommonTopFolder).</summary>
public class PackageArchiveTests
{
    static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s);

    /// <summary>A zip written by another tool: deflated entries, optional directory entries.</summary>
    static byte[] Deflated(params string[] names)
    {
        using var ms = new MemoryStream();
        // leaveOpen is true so ms can still be read after the archive is disposed. Disposing
        // writes the central directory, so ToArray must come after this using block.
        using (var z = new System.IO.Compression.ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var name in names)
            {
                var e = z.CreateEntry(name, CompressionLevel.Optimal);
                // Names ending in '/' get no stream and stay directory entries. File text repeats
                // 50 times so deflate has something to shrink.
                if (!name.EndsWith('/'))
                    using (var w = new StreamWriter(e.Open())) w.Write(string.Concat(Enumerable.Repeat(name + " data ", 50)));
            }
        return ms.ToArray();
    }

    /// <summary>Offset of the index-th central directory header.</summary>
    static int Central(byte[] z, int index)
    {
        // The directory start offset sits at byte 16 of the 22-byte end record. Reading that
        // record from the last 22 bytes assumes the archive has no trailing comment.
        var pos = (int)BinaryPrimitives.ReadUInt32LittleEndian(z.AsSpan(z.Length - 22 + 16));
        for (var i = 0; i < index; i++)
            pos += 46 + BinaryPrimitives.ReadUInt16LittleEndian(z.AsSpan(pos + 28))
                      + BinaryPrimitives.ReadUInt16LittleEndian(z.AsSpan(pos + 30))
                      + BinaryPrimitives.ReadUInt16LittleEndian(z.AsSpan(pos + 32));
        return pos;
    }

    static byte[] Patched(byte[] z, Action<byte[]> patch)
    {
        // Works on a clone, so the shared source archives in Refusals stay unpatched from one case
        // to the next.
        var copy = (byte[])z.Clone();
        patch(copy);
        return copy;
    }

    static void U16(byte[] z, int at, ushort v) => BinaryPrimitives.WriteUInt16LittleEndian(z.AsSpan(at), v);
    static void U32(byte[] z, int at, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(z.AsSpan(at), v);

    [Fact]
    public void ExportedFolderImportsBackFileForFile()
    {
        // Library.Export: the folder's regular files → Archive; Library.Import: ExtractTo → CommonTopFolder.
        using var source = new TempDir();
        source.Write("manifest.json", "{}");
        source.Write("content/index.html", "<html></html>");
        source.Write("content/img/a b.png", new byte[] { 0, 1, 2, 255 });
        source.Write("content/empty.txt", []);
        // Keys are the relative names, and values are the bytes read from the paths DirectoryWalk
        // returns, including the empty file.
        var files = DirectoryWalk.RegularFiles(source.Path).ToDictionary(kv => kv.Key, kv => File.ReadAllBytes(kv.Value));

        var zip = Zip.Archive(files);

        // Writing the same files in reverse order gives identical bytes, so archive output does
        // not depend on dictionary order.
        Assert.Equal(zip, Zip.Archive(files.Reverse().ToDictionary()));
        using var staged = new TempDir();
        var written = Zip.ExtractTo(zip, staged.Path);
        Assert.Equal(files.Keys.Order(), written.Order());
        foreach (var (name, data) in files)
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(staged.Path, name)));
        // manifest.json sits at the root, so there is no single top folder to strip.
        Assert.Null(Zip.CommonTopFolder(written));
        Assert.Equal(files, Zip.Extract(zip));
    }

    [Fact]
    public void DeflatedArchiveWithATopFolderImports()
    {
        var zip = Deflated("pkg/", "pkg/manifest.json", "pkg/content/shader.hlsl");

        using var staged = new TempDir();
        var written = Zip.ExtractTo(zip, staged.Path);

        // The "pkg/" directory entry is not reported, only the files under it.
        Assert.Equal(["pkg/manifest.json", "pkg/content/shader.hlsl"], written);
        Assert.Equal("pkg", Zip.CommonTopFolder(written));
        var text = string.Concat(Enumerable.Repeat("pkg/content/shader.hlsl data ", 50));
        Assert.Equal(text, File.ReadAllText(Path.Combine(staged.Path, "pkg", "content", "shader.hlsl")));
        Assert.Equal(Utf8(text), Zip.Extract(zip)["pkg/content/shader.hlsl"]);
    }

    /// <summary>
    /// A file named exactly like the folder ("pkg") rules out a top folder, as does a root-level
    /// file or a second folder.
    /// </summary>
    [Theory]
    [InlineData(new[] { "pkg/manifest.json", "pkg/content/a" }, "pkg")]
    [InlineData(new[] { "pkg/content/a", "other/b" }, null)]
    [InlineData(new[] { "pkg/content/a", "manifest.json" }, null)]
    [InlineData(new[] { "pkg", "pkg/content/a" }, null)]
    public void TopFolderOnlyWhenEverythingSitsUnderOne(string[] names, string? top) =>
        Assert.Equal(top, Zip.CommonTopFolder(names));

    [Fact]
    public void ImportRefusesADuplicateNameRatherThanOverwrite()
    {
        // Both entries share one name, and ExtractTo throws IOException rather than letting the
        // second write over the first.
        var zip = Deflated("content/a.txt", "content/a.txt");
        using var staged = new TempDir();
        Assert.Throws<IOException>(() => Zip.ExtractTo(zip, staged.Path));
    }

    /// <summary>
    /// In "inflates short" the declared size of 100,000 exceeds the 950 bytes the entry holds (19
    /// characters of "content/a.txt data " times 50). In "over 1 GB in all" five entries of 256 MiB
    /// each claim 1280 MiB together.
    /// </summary>
    public static TheoryData<string, Func<byte[]>, PackageErrorCode> Refusals()
    {
        var stored = Zip.Archive(new Dictionary<string, byte[]> { ["content/a.txt"] = Utf8("hello world") });
        var deflated = Deflated("content/a.txt");
        var five = Zip.Archive(Enumerable.Range(0, 5).ToDictionary(i => $"content/{i}", _ => Utf8("x")));
        // Each case is a Func, so every call rebuilds or re-patches its archive. Central header
        // offsets patched are the method at 10, the compressed size at 20 and the uncompressed
        // size at 24. End record offsets are the entry count at 10 and the directory offset at 16.
        return new()
        {
            { "text", () => Utf8("this is plainly not a zip archive at all"), PackageErrorCode.NotAZip },
            { "traversal", () => Zip.Archive(new Dictionary<string, byte[]> { ["../evil.txt"] = Utf8("x") }), PackageErrorCode.UnsafePath },
            { "method 12", () => Patched(stored, z => U16(z, Central(z, 0) + 10, 12)), PackageErrorCode.UnsupportedCompression },
            { "5000 entries", () => Patched(stored, z => U16(z, z.Length - 22 + 10, 5000)), PackageErrorCode.TooLarge },
            { "entry over 256 MB", () => Patched(stored, z => U32(z, Central(z, 0) + 24, 300u << 20)), PackageErrorCode.TooLarge },
            { "directory past the end", () => Patched(stored, z => U32(z, z.Length - 22 + 16, (uint)z.Length + 10)), PackageErrorCode.CorruptArchive },
            { "data past the end", () => Patched(stored, z => U32(z, Central(z, 0) + 20, 1 << 20)), PackageErrorCode.CorruptArchive },
            { "inflates short", () => Patched(deflated, z => U32(z, Central(z, 0) + 24, 100_000)), PackageErrorCode.CorruptArchive },
            { "over 1 GB in all", () => Patched(five, z => { for (var i = 0; i < 5; i++) U32(z, Central(z, i) + 24, 256u << 20); }), PackageErrorCode.TooLarge },
        };
    }

    [Theory]
    [MemberData(nameof(Refusals))]
    public void ImportRefuses(string why, Func<byte[]> zip, PackageErrorCode code)
    {
        using var staged = new TempDir();
        // Assert.True carries the case label into the failure message.
        var e = Assert.Throws<PackageException>(() => Zip.ExtractTo(zip(), staged.Path));
        Assert.True(code == e.Code, $"{why}: {e.Code}");
        // The in-memory reader (built-ins) refuses the same archives.
        Assert.Equal(code, Assert.Throws<PackageException>(() => Zip.Extract(zip())).Code);
    }
}
