/*
 * Drives UserImageStore against two temporary folders, one of source pictures and one for the
 * store, with a fake probe in place of decoding and a fixed clock. Each test imports, renames or
 * removes, then opens a fresh instance on the same folder to check what the on-disk index keeps.
 */
using Cyvevio.Core.Stills;

namespace Cyvevio.Core.Tests;

/// <summary>The user image store: import, dedupe, refusals, rename, remove, and its index on disk.</summary>
public sealed class UserImageStoreTests : IDisposable
{
    readonly TempDir _pictures = new();
    readonly TempDir _store = new();
    static readonly DateTimeOffset T0 = DateTimeOffset.Parse("2025-03-01T12:00:00Z");

    public void Dispose()
    {
        _pictures.Dispose();
        _store.Dispose();
    }

    /// <summary>The platform's decoder, played by file content: "WxH" is an image, anything else isn't.</summary>
    static (int Width, int Height)? Probe(string path)
    {
        var text = File.ReadAllText(path);
        if (text == "throw") throw new InvalidDataException("codec missing");
        // "1920x1080" yields (1920, 1080); text that is not two integers split by 'x' yields null.
        return text.Split('x') is [var w, var h] && int.TryParse(w, out var width) && int.TryParse(h, out var height) ? (width, height) : null;
    }

    UserImageStore Open() => new(_store.Path, Probe, () => T0);

    [Fact]
    public void ImportCopiesPicturesInOnceAndTheIndexSurvivesAReload()
    {
        var beach = _pictures.Write("Beach.JPEG", "1920x1080");
        var copy = _pictures.Write("sub/copy of beach.jpg", "1920x1080");
        var store = Open();

        var (added, already, errors) = store.Import([beach, copy, _pictures.Write("moon.png", "640x480")]);

        Assert.Empty(errors);
        // beach and copy have identical bytes and so the same hash: the copy counts as already
        // present yet still appears in added, as the very same object.
        Assert.Equal(1, already);
        Assert.Equal(3, added.Count);
        Assert.Same(added[0], added[1]);
        var image = added[0];
        Assert.Equal(UserImageStore.IdPrefix + UserImageStore.Hash(beach), image.Id);
        // The title is the source name without extension; the stored file is the content hash with
        // .JPEG turned into .jpg.
        Assert.Equal(("Beach", UserImageStore.Hash(beach) + ".jpg", 1920, 1080, T0), (image.Title, image.File, image.Width, image.Height, image.Added));
        Assert.Equal("1920x1080", File.ReadAllText(store.PathOf(image.Id)!));
        Assert.Equal(["moon", "Beach"], store.Images.Select(i => i.Title));   // newest first

        store.Rename(image.Id, "  Beach at dawn ");
        // The first rename is trimmed; a whitespace-only one leaves the title unchanged, as the
        // reopened store shows.
        store.Rename(image.Id, "   ");
        var reopened = Open();
        Assert.Equal(["moon", "Beach at dawn"], reopened.Images.Select(i => i.Title));
        Assert.Equal(store.Images[1] with { Title = "Beach at dawn" }, reopened.Find(image.Id));

        reopened.Remove([image.Id]);
        Assert.False(File.Exists(Path.Combine(_store.Path, image.File)));
        Assert.Equal(["moon"], Open().Images.Select(i => i.Title));
    }

    [Fact]
    public void EachRefusedFileIsReportedAndTheRestImport()
    {
        var huge = _pictures.Write("huge.png", "");
        using (var f = File.OpenWrite(huge)) f.SetLength(UserImageStore.MaxBytes + 1);
        var store = Open();

        var (added, _, errors) = store.Import([
            _pictures.Write("clip.gif", "10x10"),
            huge,
            _pictures.Write("text.png", "hello"),
            _pictures.Write("broken.heic", "throw"),
            _pictures.Write("flat.png", "10x0"),
            Path.Combine(_pictures.Path, "missing.png"),
            _pictures.Write("ok.png", "10x10"),
        ]);

        Assert.Equal(["ok"], added.Select(i => i.Title));
        // Errors come back in input order by file name: .gif is refused despite valid content,
        // size is judged before probing, and a probe that returns null, throws or reports a zero
        // side, or a missing path, all give Unreadable.
        Assert.Equal(
            [("clip.gif", UserImageError.Unsupported), ("huge.png", UserImageError.TooLarge), ("text.png", UserImageError.Unreadable),
             ("broken.heic", UserImageError.Unreadable), ("flat.png", UserImageError.Unreadable), ("missing.png", UserImageError.Unreadable)],
            errors.Select(e => (e.Name, e.Kind)));
        Assert.Equal("codec missing", errors[3].Detail);
    }

    [Fact]
    public void IndexEntriesOutsideTheFolderOrWithoutAFileAreDropped()
    {
        Open().Import([_pictures.Write("ok.png", "10x10")]);
        // One entry escapes the folder with "..", one names a missing file, and only c points at
        // the png the import created.
        File.WriteAllText(Path.Combine(_store.Path, "index.json"), $$"""
            [{"id":"user.image.a","title":"a","file":"../outside.png"},
             {"id":"user.image.b","title":"b","file":"gone.png"},
             {"id":"user.image.c","title":"c","file":"{{Path.GetFileName(Directory.GetFiles(_store.Path, "*.png")[0])}}"}]
            """);
        Assert.Equal(["c"], Open().Images.Select(i => i.Title));

        File.WriteAllText(Path.Combine(_store.Path, "index.json"), "[{");
        // Unparseable index JSON opens as an empty store instead of throwing.
        Assert.Empty(Open().Images);
    }
}
