namespace Cyvevio.Core.Catalog;

/// <summary>
/// O que é "grátis" pra UI: a rotação de tempo limitado, enquanto ativa,
/// mais o que você já instalou da rotação. Puro, testável; o relógio entra
/// por parâmetro.
/// </summary>
public static class FreePicks
{
    /// <summary>Na rotação agora e não premium built-in → grátis.</summary>
    public static bool IsFree(CatalogRotation? rotation, string recordId,
        bool isPremiumBuiltIn, DateTimeOffset now)
        => rotation?.Contains(recordId, now) == true && !isPremiumBuiltIn;

    /// <summary>Ids instalados que contam como grátis agora.</summary>
    public static HashSet<string> Entries(
        CatalogRotation? rotation,
        DateTimeOffset now,
        IEnumerable<CatalogItem> records,
        IReadOnlyDictionary<string, string> catalogSources,
        IReadOnlyDictionary<string, string> installedChecksums,
        Func<string, bool> premiumBuiltIn)
    {
        var free = new HashSet<string>(StringComparer.Ordinal);
        // A null or inactive rotation yields an empty set, even for installed items whose source
        // is in the rotation.
        if (rotation is not { } r || !r.IsActive(now)) return free;

        // Instalados cuja origem no catálogo está na rotação: entram direto.
        foreach (var (id, recordId) in catalogSources)
            if (r.RecordIds.Contains(recordId)) free.Add(id);

        // Instalados cujo checksum bate com um item da rotação (ambas as plataformas).
        var recordChecks = records.Where(i => r.RecordIds.Contains(i.Id))
            .SelectMany(i => new[] { i.WindowsChecksum, i.Checksum })
            .Where(c => c.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Matching is case-insensitive and empty checksums never match, so an installed item
        // without a checksum can't become free by coincidence.
        foreach (var (id, checksum) in installedChecksums)
            if (checksum.Length > 0 && recordChecks.Contains(checksum)) free.Add(id);

        // Premium built-in sai, mesmo via rotação.
        free.RemoveWhere(id => premiumBuiltIn(id));
        return free;
    }
}
