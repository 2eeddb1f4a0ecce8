/*
 * Splits one rotation across the attached screens by asking the rotation source which item each
 * screen index shows. Screens with a still item share one image content, and each live item gets
 * its own child content attached to the screens that show it. Arrange rebuilds this split on
 * Attach and Refresh, and reattaches content only when its set of screens changes, that set being
 * keyed by screen index, monitor device and window. Step hands each content only the turns for its
 * own monitors.
 */
using Cyvevio.Core.Config;
using Cyvevio.Platform;
using Cyvevio.Platform.Desktop;
using static Cyvevio.Platform.Desktop.DesktopScreens;

namespace Cyvevio.App;

/// A rotation playing its wallpapers on each screen on its own, so different wallpapers run on different monitors at once. Stills share one image content; each live wallpaper gets its own engine.
internal sealed class RotationContent : Content
{
    private readonly IRotationSource _source;
    private ImageContent? _stills;
    private List<Screen> _screens = [];
    /// <summary>
    /// Indexes of the screens showing stills; position k in this list is stream k for the image
    /// content, see Mapped.
    /// </summary>
    private List<int> _stillIndex = [];
    /// <summary>
    /// Key of the screen set the image content is attached to; empty means it isn't attached to the
    /// current set.
    /// </summary>
    private string _stillKey = "";

    // Live wallpapers, one engine each.
    private readonly Dictionary<string, Child> _live = new();
    /// <summary>
    /// Items whose live engine failed to start. They are never retried for the life of this
    /// content, and no content from this rotation is attached to their screens.
    /// </summary>
    private readonly HashSet<string> _failed = [];
    private sealed class Child
    {
        public readonly Content Content;
        public string Key;          // which screens it owns right now
        /// <summary>
        /// Monitor devices of the owned screens, used by Step to filter turns.
        /// </summary>
        public HashSet<string> Devices;
        public Child(Content content) { Content = content; Key = ""; Devices = []; }
    }

    public RotationContent(Cyvevio.Render.Gpu gpu, LoadedWallpaper w, Action<string> log, Services services, IRotationSource source) : base(gpu, w, log, services)
    {
        _source = source;
    }

    public override void ApplyConfig(IReadOnlyDictionary<string, ConfigValue> values) { } // Not its own.

    public override void Attach(IReadOnlyList<Screen> screens)
    {
        _screens = [.. screens];
        Arrange(refresh: false);
    }

    public override void Refresh() => Arrange(refresh: true);

    private void Arrange(bool refresh)
    {
        var stillScreens = new List<int>();
        var liveByItem = new Dictionary<string, List<int>>();
        for (var s = 0; s < _screens.Count; s++)
        {
            // A screen with no item is left out entirely, and a still takes precedence over a live
            // engine.
            if (_source.ItemAt(s) is not { } item) continue;
            if (_source.StillOf(item) is not null) stillScreens.Add(s);
            else if (!_failed.Contains(item)) (liveByItem.TryGetValue(item, out var l) ? l : liveByItem[item] = []).Add(s);
        }

        // Detach the shared images when the set of screens showing stills changes.
        string Key(List<int> idx) => string.Join('|', idx.Select(i => $"{i}:{_screens[i].Monitor.Device}@{Native.N(_screens[i].Window)}"));
        // Each entry joins index, monitor device and window, with entries separated by |, so a
        // change in which screens, which monitor or which window changes the key.
        var stillKey = Key(stillScreens);
        if (_stills is not null && stillKey != _stillKey) _stills.Attach([]);

        // Drop live children whose item left a screen, or whose set changed.
        foreach (var (item, child) in _live.ToList())
        {
            // Items no longer on any screen are disposed. A changed screen set only detaches, and
            // clearing Key makes the loop below attach again.
            if (!liveByItem.TryGetValue(item, out var idx)) { child.Content.Dispose(); _live.Remove(item); continue; }
            if (child.Key != Key(idx)) { child.Content.Attach([]); child.Key = ""; }
        }

        // With no still screens, the image content is disposed outright rather than kept idle.
        if (stillScreens.Count == 0)
        {
            _stills?.Dispose();
            _stills = null;
            _stillKey = "";
            _stillIndex = [];
        }
        else
        {
            _stillIndex = stillScreens;
            if (_stills is null)
            {
                // The image content gets this rotation's wallpaper with its still source swapped
                // for Mapped, so it asks this object which still each stream shows.
                _stills = new ImageContent(Gpu, Wallpaper with { Stills = new Mapped(this) }, Log, Services);
                // A fresh content starts with an empty key, so the Attach below always runs.
                _stillKey = "";
            }
            // Refresh is passed on only when the screen set is unchanged; a new set reattaches
            // instead.
            if (stillKey != _stillKey)
            {
                _stillKey = stillKey;
                _stills.Attach([.. stillScreens.Select(i => _screens[i])]);
            }
            else if (refresh) _stills.Refresh();
        }

        foreach (var (item, idx) in liveByItem)
        {
            if (!_live.TryGetValue(item, out var child))
            {
                try
                {
                    // If placement or engine creation throws, the item is marked failed and
                    // skipped, and later Arrange calls filter it out before this loop.
                    var placed = _source.PlaceLive(item);
                    _live[item] = child = new Child(Create(Gpu, placed.Wallpaper, placed.Config, Log, Services));
                    Log($"rotation {Wallpaper.Manifest.Id}: {item} ({placed.Wallpaper.Manifest.Type}) on screen {string.Join(",", idx)}");
                }
                catch (Exception e)
                {
                    _failed.Add(item);
                    Log($"rotation {Wallpaper.Manifest.Id}: couldn't start {item}: {e.Message}");
                    continue;
                }
            }
            var key = Key(idx);
            // Unchanged children keep running; a new child starts with an empty Key, so it always
            // attaches here.
            if (child.Key == key) continue;
            child.Key = key;
            child.Devices = idx.Select(i => _screens[i].Monitor.Device).ToHashSet();
            child.Content.Attach([.. idx.Select(i => _screens[i])]);
        }
    }

    public override bool Step(IReadOnlyList<ScreenTurn> turns)
    {
        var dirty = false;
        if (_stills is not null)
        {
            var mine = _stillIndex.Select(i => _screens[i].Monitor.Device).ToHashSet();
            // Each content gets only the turns for its own monitors.
            dirty |= _stills.Step(turns.Where(t => mine.Contains(t.Device)).ToList());
        }
        foreach (var child in _live.Values) dirty |= child.Content.Step([.. turns.Where(t => child.Devices.Contains(t.Device))]);
        return dirty;
    }

    /// <summary>
    /// Wakes as soon as the most eager content needs, using 250 ms when there are none; stills at
    /// 1000 and one live engine at 16 give 16.
    /// </summary>
    public override int WakeMs => Math.Min(_stills?.WakeMs ?? 250, _live.Values.Select(c => c.Content.WakeMs).DefaultIfEmpty(250).Min());

    public override void Dispose()
    {
        _stills?.Dispose();
        _stills = null;
        foreach (var child in _live.Values) child.Content.Dispose();
        _live.Clear();
    }

    /// What the image content sees while picking for `_stillIndex` screens (stream=index).
    private sealed class Mapped(RotationContent owner) : IStillSource
    {
        public bool Crossfade => owner._source.Crossfade;

        public StillItem? Pick(int index)
        {
            // Returns null for streams past the still list or for screens that no longer have an
            // item.
            if (index >= owner._stillIndex.Count || owner._source.ItemAt(owner._stillIndex[index]) is not { } item) return null;
            return owner._source.StillOf(item);
        }
    }
}
