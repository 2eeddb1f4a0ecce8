using Cyvevio.Core.Package;

namespace Cyvevio.Core.Catalog;

/// <summary>
/// Atualizações dos wallpapers já instalados, computadas a partir do
/// catálogo fresco. Puro e testável, como as picks.
/// </summary>
public static class CatalogUpdates
{
    /// <summary>
    /// SealedElsewhere forces a candidate even when the checksums match; Imported and a null
    /// Checksum exclude the package before any matching.
    /// </summary>
    public sealed record Installed(string Id, string Title, WallpaperType Type,
        string? Checksum, bool Imported, bool SealedElsewhere = false);
    public sealed record Candidate(string PackageId, CatalogItem Item);

    /// <summary>
    /// Regra de casamento estável: o item de origem registrado do pacote OU,
    /// sem origem, UMA única entrada com o mesmo título + mídia. Importados
    /// e pacotes sem checksum nunca ganham Atualizar; checksum diferente (ou
    /// selado em outro lugar) vira candidato.
    /// </summary>
    public static List<Candidate> Candidates(
        IReadOnlyList<Installed> installed,
        IReadOnlyList<CatalogItem> records,
        IReadOnlyDictionary<string, string> sources)
    {
        // Duplicate ids keep the first record, so a repeated id in the catalog never throws and
        // later copies are ignored.
        var byId = records.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First());
        var result = new List<Candidate>();
        foreach (var pkg in installed)
        {
            if (pkg.Imported || pkg.Checksum is null) continue;

            CatalogItem? release = null;
            if (sources.TryGetValue(pkg.Id, out var sourceId))
            {
                // O id de origem registrado no pacote é o elo com o catálogo.
                byId.TryGetValue(sourceId, out release);
            }
            else
            {
                // A title plus media match counts only when exactly one record fits; zero or
                // several matches give no candidate, so an ambiguous title never picks a release.
                var matches = records.Where(r =>
                    r.Title == pkg.Title && r.WindowsType == pkg.Type).ToList();
                release = matches.Count == 1 ? matches[0] : null;
            }

            // A release with an empty Windows checksum can't be compared, so it is skipped rather
            // than offered as an update.
            if (release is not { WindowsChecksum.Length: > 0 }) continue;
            if (release.WindowsChecksum == pkg.Checksum && !pkg.SealedElsewhere) continue;
            result.Add(new Candidate(pkg.Id, release));
        }
        return result;
    }

    /// <summary>Semver conservador: componentes numéricos lado a lado; em impasse, não é mais novo.</summary>
    public static bool IsNewer(string a, string than)
    {
        // Each part keeps only its leading digits, so "2-beta" reads as 2 and a part with no
        // digits reads as 0.
        static int[] P(string v) => v.Split('.').Select(x =>
            int.TryParse(new string(x.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0).ToArray();
        var x = P(a);
        var y = P(than);
        // Missing parts count as 0, so "1.2" vs "1.2.0" ties and returns false; "1.10" vs "1.9"
        // compares 10 > 9 and is newer.
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var p = i < x.Length ? x[i] : 0;
            var q = i < y.Length ? y[i] : 0;
            if (p != q) return p > q;
        }
        return false;
    }
}

/// <summary>
/// Snapshot atômico do catálogo em disco: JSON, tmp+rename. Leitura que
/// falha devolve null. Fica velho quando passa de <see cref="MaxAge"/>
/// desde <c>At</c>; um <c>At</c> no futuro nunca fica velho.
/// </summary>
public sealed record CatalogSnapshot(DateTimeOffset At, IReadOnlyList<CatalogItem> Items)
{
    public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(30);

    /// <summary>
    /// A future At gives a negative age, which never exceeds MaxAge, so such a snapshot stays
    /// fresh.
    /// </summary>
    public bool IsStale(DateTimeOffset now) => now - At > MaxAge;

    public static CatalogSnapshot? Read(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var stored = System.Text.Json.JsonSerializer.Deserialize<Stored>(File.ReadAllBytes(path), Options);
            if (stored?.Items is null) return null;
            // Null entries and items without an Id are dropped, so callers can key by Id without
            // checks.
            return new CatalogSnapshot(stored.At, stored.Items.Where(i => i is not null && !string.IsNullOrEmpty(i.Id)).ToList());
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    public void Write(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a sibling .tmp and then moving it over the target means a reader never
            // sees a half-written file.
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                new Stored { At = At, Items = Items.ToList() }, Options));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // não derrubar o cliente por IO
        }
    }

    private sealed class Stored { public DateTimeOffset At { get; set; } public List<CatalogItem>? Items { get; set; } }
    private static readonly System.Text.Json.JsonSerializerOptions Options = new() { WriteIndented = false };
}
