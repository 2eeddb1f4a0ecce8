using Cyvevio.Core.Schedule;

namespace Cyvevio.Core.Stills;

/// One rotation entry, from the list of live installs. Lives separately
/// from the saved reference: this is what is true now, not then.
public readonly record struct RotationCandidate(string Id, bool IsStill, bool IsPremium);

public static class RotationRules
{
    /// Whether resuming frozen playlists needs premium: true when any of their
    /// items resolves against the known installs to a live video. A video that
    /// was uninstalled while frozen drops out and counts as a still.
    public static bool NeedsPremium(IEnumerable<string> items, Func<string, RotationCandidate?> lookup) =>
        items.Any(id => lookup(id) is { IsStill: false });

    /// A playlist with what free mode cannot play removed: videos, and anything not installed.
    public static Playlist Playable(Playlist playlist, Func<string, RotationCandidate?> lookup, bool premium) =>
        playlist with
        {
            Items = [.. playlist.Items.Where(id =>
                lookup(id) is { } candidate && (premium || (candidate.IsStill && !candidate.IsPremium)))],
        };

    /// Playlists that are assigned right now.
    public static List<Playlist> InUse(IEnumerable<Playlist> playlists, IEnumerable<string> assigned)
    {
        // OfType drops null entries from the assigned list before matching, and matching is
        // case-sensitive.
        var used = assigned.OfType<string>().ToHashSet(StringComparer.Ordinal);
        return [.. playlists.Where(p => used.Contains(p.WallpaperId))];
    }

    /// The three sections of the rotation editor.
    public static (List<string> UserImages, List<string> Stills, List<string> Motion) Sections(
        IEnumerable<string> userImages, IEnumerable<RotationCandidate> installed)
    {
        // Materialized once so the installed sequence is enumerated a single time for both
        // sections.
        var all = installed.ToList();
        return (
            [.. userImages],
            [.. all.Where(e => e.IsStill).Select(e => e.Id)],
            [.. all.Where(e => !e.IsStill).Select(e => e.Id)]);
    }
}
