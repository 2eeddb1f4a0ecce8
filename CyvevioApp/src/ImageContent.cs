/*
 * Shows still images on each screen, decoding them in the background and crossfading between them
 * on the GPU. Attach builds one Slot per screen, each with its own renderer, and starts a load for
 * it. Load asks the source for that slot's item and starts a decode task. Step is polled
 * repeatedly: it turns each finished decode into a texture, then either blends it in over FadeTime
 * or swaps it in at once, and presents a single frame after each swap. Load, Step and Swap all
 * read and change the per-slot state, and WakeMs polls faster while any slot has work outstanding.
 */
using System.Diagnostics;
using Cyvevio.Core.Config;
using Cyvevio.Platform;
using Cyvevio.Platform.Desktop;
using Cyvevio.Render;

namespace Cyvevio.App;

// A single wallpaper shows one image. A still collection shows, per screen, one of its
// images at a time — each screen with its own renderer, so a second display doesn't repeat
// the first.
internal sealed record StillItem(string Key, string Name, string? Path, Func<byte[]>? Bytes);

/// <summary>
/// Gives the manifest entry for every index. The key joins id, checksum and entry, so a changed
/// package yields a new key.
/// </summary>
internal sealed class SingleStill(LoadedWallpaper w) : IStillSource
{
    public bool Crossfade => false;

    public StillItem Pick(int index)
    {
        var entry = w.Manifest.Entry;
        // Manifest entries use '/' separators, which are converted for the local file system.
        var path = w.Folder is null ? null : System.IO.Path.Combine(w.Folder, entry.Replace('/', System.IO.Path.DirectorySeparatorChar));
        // A file on disk is decoded by path. Otherwise the bytes are read from the wallpaper when
        // Load calls the function.
        return new StillItem($"{w.Manifest.Id}|{w.Manifest.Checksum}|{entry}", entry,
            path is not null && System.IO.File.Exists(path) ? path : null, path is not null && System.IO.File.Exists(path) ? null : () => w.Read(entry));
    }
}

internal sealed class ImageContent : Content
{
    private readonly IStillSource _source;
    private readonly List<Slot> _slots = [];

    public ImageContent(Gpu gpu, LoadedWallpaper w, Action<string> log, Services services) : base(gpu, w, log, services)
        => _source = w.Stills ?? new SingleStill(w);

    private static readonly TimeSpan FadeTime = TimeSpan.FromSeconds(1.2);

    public override void ApplyConfig(IReadOnlyDictionary<string, ConfigValue> values) { }

    public override void Attach(IReadOnlyList<DesktopScreens.Screen> screens)
    {
        // Attach may run again, so old renderers and textures are freed before the slots are
        // rebuilt.
        foreach (var s in _slots) s.Dispose();
        _slots.Clear();
        for (var i = 0; i < screens.Count; i++)
        {
            var monitor = screens[i].Monitor;
            var width = (int)monitor.Bounds.Width;
            var height = (int)monitor.Bounds.Height;
            // The screen index goes to Pick, so a collection can give each screen a different
            // image.
            var slot = new Slot(monitor.Device, i, new ScreenRenderer(Gpu, Cyvevio.Platform.Native.N(screens[i].Window), width, height), width, height);
            _slots.Add(slot);
            Load(slot, fade: false);
        }
    }

    public override void Refresh()
    {
        // Load returns early when the picked key is unchanged, so a refresh with nothing new
        // starts no decode.
        foreach (var s in _slots) Load(s, fade: _source.Crossfade);
    }

    private sealed class Slot(string device, int index, ScreenRenderer renderer, int width, int height) : IDisposable
    {
        public readonly string Device = device;
        public readonly int Index = index, Width = width, Height = height;
        public readonly ScreenRenderer Renderer = renderer;
        /// <summary>
        /// PendingKey is the key being decoded or waiting to fade in. It is null when nothing is
        /// pending.
        /// </summary>
        public string? ShownKey, PendingKey;
        public StillTexture? Shown, Next;
        public Task<byte[]>? Decode;
        /// <summary>
        /// Owed marks a swapped-in texture not yet presented. Reported keeps a failed decode from
        /// being logged more than once.
        /// </summary>
        public bool FadeWanted, Owed, Reported;
        public Stopwatch? Fade;

        public void Dispose() { Renderer.Dispose(); Shown?.Dispose(); Next?.Dispose(); }
    }

    private void Load(Slot slot, bool fade)
    {
        var item = _source.Pick(slot.Index);
        if (item is null)
        {
            Log($"image: {Wallpaper.Manifest.Id} has nothing to show on {slot.Device}");
            return;
        }
        // Skips the item if it is already decoding, or if nothing is pending and it is already
        // shown.
        if (item.Key == slot.PendingKey || (slot.PendingKey is null && item.Key == slot.ShownKey)) return;
        slot.PendingKey = item.Key;
        // A fade needs an image already on screen to fade from.
        slot.FadeWanted = fade && slot.Shown is not null;
        slot.Reported = false;
        var (width, height) = (slot.Width, slot.Height);
        // The bytes are read on the calling thread, and only the decode runs on the pool.
        var (path, bytes) = (item.Path, item.Path is null ? item.Bytes?.Invoke() : null);
        var started = Stopwatch.StartNew();
        slot.Decode = Task.Run(() => {
            // Missing bytes throw inside the task, so the failure reaches Step's error branch.
            var pixels = path is null ? StillImage.DecodeCover(bytes ?? throw new FileNotFoundException(item.Name), width, height, item.Name) : StillImage.DecodeCover(path, width, height);
            Log($"image: decoded {item.Name} at {width}x{height} in {started.ElapsedMilliseconds} ms");
            return pixels;
        });
    }

    public override bool Step(IReadOnlyList<ScreenTurn> turns)
    {
        var frame = false;
        var first = true;
        foreach (var slot in _slots)
        {
            var turn = turns.FirstOrDefault(t => t.Device == slot.Device);
            var live = turn.Live;

            var decode = slot.Decode;
            if (decode is { IsCompleted: true })
            {
                // Clearing Decode means each result is consumed once.
                slot.Decode = null;
                if (decode.IsCompletedSuccessfully)
                {
                    // A Next that never faded in is dropped before it is replaced.
                    slot.Next?.Dispose();
                    slot.Next = Gpu.CreateStill(decode.Result, slot.Width, slot.Height);
                    if (slot.FadeWanted && live && slot.Shown is not null) slot.Fade = Stopwatch.StartNew();
                    else Swap(slot);
                }
                else if (!slot.Reported)
                {
                    slot.Reported = true;
                    // Clearing PendingKey lets a later Load retry the same item.
                    slot.PendingKey = null;
                    Log($"image: couldn't decode for {slot.Device}: " + decode.Exception?.GetBaseException().Message);
                }
            }

            var fade = slot.Fade;
            if (fade is not null && slot.Shown is not null && slot.Next is not null)
            {
                // The fraction of FadeTime elapsed. For example, 0.6 s of 1.2 s gives a 0.5 blend.
                var amount = fade.Elapsed / FadeTime;
                // A screen that is not live ends its fade at once.
                if (amount >= 1 || !live) Swap(slot);
                else
                {
                    // Only the first fading slot in a step passes a nonzero interval, built from
                    // refresh rate and fps (at least 1). The rest pass 0.
                    var wake = first ? ShaderContent.Interval(turn.Screen.Monitor.RefreshHz, Math.Max(1, turn.Fps)) : 0u;
                    first = false;
                    slot.Renderer.PresentStill(slot.Shown, slot.Next, (float)amount, wake);
                    frame = true;
                    // This slot has already presented, so the Owed present below is skipped.
                    continue;
                }
            }

            if (slot.Owed && slot.Shown is not null)
            {
                slot.Renderer.PresentStill(slot.Shown, null, 0, 0);
                slot.Owed = false;
                frame = true;
            }
        }
        return frame;
    }

    private static void Swap(Slot slot)
    {
        slot.Shown?.Dispose();
        slot.Shown = slot.Next;
        slot.Next = null;
        slot.ShownKey = slot.PendingKey;
        slot.PendingKey = null;
        slot.Fade = null;
        slot.Owed = true;
    }

    /// <summary>
    /// Polls every 10 ms while any decode, fade or owed present is outstanding, and every 250 ms
    /// otherwise.
    /// </summary>
    public override int WakeMs => _slots.Any(s => s.Decode is not null || s.Fade is not null || s.Owed) ? 10 : 250;

    public override void Dispose()
    {
        foreach (var s in _slots) s.Dispose();
        _slots.Clear();
    }
}
