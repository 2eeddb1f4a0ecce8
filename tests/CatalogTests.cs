/*
 * Checks catalog logic on hand-built CatalogItem records: the shelf chosen from tags or bundle
 * stem, the Windows medium filter, featured slides, the on-disk snapshot and its staleness, update
 * candidates for installs, version comparison and free picks from a rotation. No network is used;
 * only the snapshot test writes files, inside a TempDir.
 */
using Cyvevio.Core.Catalog;
using Cyvevio.Core.Package;

namespace Cyvevio.Core.Tests;

/// <summary>Catalog ranking and shelves, the on-disk snapshot, updates of installed items and the free picks.</summary>
public class CatalogTests
{
    /// <summary>
    /// Title falls back to the id, and blank checksums are left empty.
    /// </summary>
    static CatalogItem Item(string id, string type = "web", string key = "", string[]? tags = null, int downloads = 0,
                            string checksum = "", string winChecksum = "", string title = "") =>
        new()
        {
            Id = id, Title = title.Length > 0 ? title : id, RecordType = type, BundleKey = key, Tags = tags ?? [],
            DownloadCount = downloads, Checksum = checksum, WinChecksum = winChecksum,
        };

    [Fact]
    public void ItemsLandOnShelvesByTagThenBundleStem()
    {
        // "misc" maps to no shelf, and "Astro" still reaches Space despite its capital.
        Assert.Equal(CatalogCategory.Space, CatalogCategories.Of(Item("a", tags: ["misc", "Astro", "nature"])));
        Assert.Equal(CatalogCategory.AudioReactor, CatalogCategories.Of(Item("b", tags: ["audio-reactor"])));
        // With no shelf tag, the stem of a backslash path is matched ignoring case.
        Assert.Equal(CatalogCategory.LiquidMetal, CatalogCategories.Of(Item("c", key: "win\\Liquid-Metal-Chrome.zip", tags: ["misc"])));
        // A bare "metal" stem with no tags lands on no shelf.
        Assert.Null(CatalogCategories.Of(Item("d", key: "bundles/metal.zip")));
    }

    [Fact]
    public void MediumFilterMatchesTheWindowsType()
    {
        var shader = Item("s", "metal", winChecksum: "sha256-w");
        var macOnly = Item("m", "metal");
        Assert.True(MediumFilter.Shader.Matches(shader.WindowsType));
        Assert.False(MediumFilter.Video.Matches(shader.WindowsType));
        Assert.True(MediumFilter.All.Matches(Item("i", "image").WindowsType));
        // A metal record without a Windows checksum has no Windows type, so even All rejects it.
        Assert.False(MediumFilter.All.Matches(macOnly.WindowsType));
    }

    [Fact]
    public void FeaturedSlidesFollowTheLineupWithTheirCover()
    {
        CatalogItem[] items =
        [
            Item("n1", key: "neon-coast-rain.zip", downloads: 50),
            Item("n2", key: "neon-coast-neon-boulevard.zip", downloads: 1),
            Item("c1", key: "cozy-cafe.zip", downloads: 3),
            Item("c2", key: "cozy-fire.zip", downloads: 9),
            Item("x", key: "misc.zip", downloads: 99),
        ];

        var slides = FeaturedCollection.Slides(items);

        // Slides follow the lineup order, and "misc" joins none despite 99 downloads.
        Assert.Equal([CatalogCategory.NeonCoast, CatalogCategory.Cozy], slides.Select(s => s.Collection.Category));
        Assert.Equal(("n2", 2), (slides[0].Cover.Id, slides[0].Count));   // the named cover, not the most popular
        Assert.Equal(("c2", 2), (slides[1].Cover.Id, slides[1].Count));   // no named cover: most downloaded
    }

    [Fact]
    public void SnapshotRoundTripsAndUnreadableGivesNull()
    {
        using var dir = new TempDir();
        var path = Path.Combine(dir.Path, "cache", "catalog.json");
        var at = DateTimeOffset.Parse("2025-03-01T12:00:00Z");
        // The with expression sets fields the Item helper does not take.
        var shader = Item("s", "metal", key: "k", tags: ["space"], downloads: 4, winChecksum: "sha256-w") with
        {
            Created = at, WinBundleUrl = "https://cdn.test/s.zip", SizeBytes = 12,
        };

        // The "cache" folder does not exist yet, so Write must create it; the .tmp check shows no
        // side file is left behind.
        new CatalogSnapshot(at, [shader]).Write(path);
        var read = CatalogSnapshot.Read(path);

        Assert.NotNull(read);
        Assert.Equal(at, read.At);
        var item = Assert.Single(read.Items);
        Assert.Equal((shader.Id, shader.WindowsType, shader.WindowsBundleUrl, shader.Created, shader.SizeBytes, shader.DownloadCount),
            (item.Id, item.WindowsType, item.WindowsBundleUrl, item.Created, item.SizeBytes, item.DownloadCount));
        Assert.Equal(shader.Tags, item.Tags);
        Assert.False(File.Exists(path + ".tmp"));

        // Exactly MaxAge old is still fresh; one second more is stale.
        Assert.False(read.IsStale(at + CatalogSnapshot.MaxAge));
        Assert.True(read.IsStale(at + CatalogSnapshot.MaxAge + TimeSpan.FromSeconds(1)));

        // Truncated JSON and a missing file both yield null rather than throwing.
        File.WriteAllText(path, "{\"At\":");
        Assert.Null(CatalogSnapshot.Read(path));
        Assert.Null(CatalogSnapshot.Read(Path.Combine(dir.Path, "missing.json")));
    }

    [Fact]
    public void UpdatesOfferNewerReleasesOfCatalogInstalls()
    {
        CatalogItem[] records =
        [
            Item("r1", checksum: "sha256-new"),
            Item("r2", checksum: "sha256-same"),
            Item("r3", "metal", checksum: "sha256-mac", winChecksum: "sha256-win2", title: "Plasma"),
            Item("r4", checksum: "sha256-x", title: "Twin"),
            Item("r5", checksum: "sha256-y", title: "Twin"),
        ];
        // p1 changed and p2b is sealed elsewhere. p3 has no source but matches r3 by title and
        // medium, against its Windows checksum. Title "Twin" matches two records, p5 is imported
        // and p6 has no checksum, so those are left out.
        CatalogUpdates.Installed[] installed =
        [
            new("p1", "Rain", WallpaperType.Web, "sha256-old", false),          // by source, changed
            new("p2", "Same", WallpaperType.Web, "sha256-same", false),         // by source, unchanged
            new("p2b", "Same", WallpaperType.Web, "sha256-same", false, SealedElsewhere: true),
            new("p3", "Plasma", WallpaperType.Hlsl, "sha256-win1", false),      // by title + medium
            new("p4", "Twin", WallpaperType.Web, "sha256-z", false),            // ambiguous title
            new("p5", "Rain", WallpaperType.Web, "sha256-old", true),           // imported
            new("p6", "Rain", WallpaperType.Web, null, false),                  // no checksum
        ];
        var sources = new Dictionary<string, string> { ["p1"] = "r1", ["p2"] = "r2", ["p2b"] = "r2", ["p5"] = "r1", ["p6"] = "r1" };

        var candidates = CatalogUpdates.Candidates(installed, records, sources);

        Assert.Equal([("p1", "r1"), ("p2b", "r2"), ("p3", "r3")], candidates.Select(c => (c.PackageId, c.Item.Id)));
    }

    /// <summary>
    /// Parts compare as numbers, so 1.10 beats 1.9. Missing parts count as zero, and "2-beta" reads
    /// as 2.
    /// </summary>
    [Theory]
    [InlineData("1.10", "1.9", true)]
    [InlineData("1.2", "1.2.0", false)]
    [InlineData("2-beta", "1.9.9", true)]
    public void VersionsCompareByNumber(string a, string than, bool newer) => Assert.Equal(newer, CatalogUpdates.IsNewer(a, than));

    [Fact]
    public void FreePicksAreRotationInstallsButNeverPremiumBuiltIns()
    {
        var now = DateTimeOffset.Parse("2025-03-03T00:00:00Z");
        // The rotation runs from a day before now to six days after.
        var rotation = new CatalogRotation(new HashSet<string> { "r1", "r2", "r3" }, now.AddDays(-1), now.AddDays(6), "");
        CatalogItem[] records = [Item("r2", "metal", checksum: "sha256-mac", winChecksum: "SHA256-WIN"), Item("r9", checksum: "sha256-nine")];
        var sources = new Dictionary<string, string> { ["p1"] = "r1", ["p9"] = "r9", ["builtin.x"] = "r3" };
        var checksums = new Dictionary<string, string> { ["p2"] = "sha256-win", ["p3"] = "sha256-mac", ["p4"] = "sha256-nine", ["p5"] = "" };

        // p1 is free by source r1. p2 matches r2's Windows checksum despite the case difference,
        // and p3 its mac checksum. p4 matches r9, which is outside the rotation; p9 too. builtin.x
        // is excluded by the predicate.
        var free = FreePicks.Entries(rotation, now, records, sources, checksums, id => id == "builtin.x");

        Assert.Equal(new HashSet<string> { "p1", "p2", "p3" }, free);
        // Seven days on, past EndsAt, nothing is free, and a null rotation gives nothing either.
        Assert.Empty(FreePicks.Entries(rotation, now.AddDays(7), records, sources, checksums, _ => false));
        Assert.Empty(FreePicks.Entries(null, now, records, sources, checksums, _ => false));

        Assert.True(FreePicks.IsFree(rotation, "r1", false, now));
        // With the third argument true, even a rotation id is not free.
        Assert.False(FreePicks.IsFree(rotation, "r1", true, now));
        Assert.False(FreePicks.IsFree(rotation, "r9", false, now));
    }
}
