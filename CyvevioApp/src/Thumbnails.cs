using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Cyvevio.Core.Config;
using Cyvevio.Core.Package;
using Cyvevio.Platform;
using Cyvevio.Platform.Desktop;
using Cyvevio.Render;
using Windows.Win32;

namespace Cyvevio.App;

/// <summary>
/// A still for each browser card, made off-screen from the same code the desktop
/// uses: an image decodes, a shader renders once, a page settles and is captured,
/// and video waits for its first frame. Cached beside the settings; keyed on id,
/// source and the file's change time, so a change stays a miss.
/// </summary>
sealed class Thumbnails
{
    // 16:9 at the browser's cell size.
    public const int Width = 384;
    public const int Height = 216;
    static readonly TimeSpan WebSettle = TimeSpan.FromSeconds(2.5);
    // A decoder that has not delivered a first frame by now has stalled, and the card
    // keeps its placeholder.
    static readonly TimeSpan VideoTimeout = TimeSpan.FromSeconds(6);
    readonly Func<Gpu> _gpu;
    readonly Action<string> _log;

    readonly string _dir;
    readonly Queue<Request> _queue = new();
    readonly HashSet<string> _queued = new();
    Job? _job;

    public Thumbnails(Func<Gpu> gpu, Action<string> log)
    {
        _gpu = gpu;
        _log = log;
        _dir = Path.Combine(Settings.Folder, "Thumbs");
    }

    /// <summary>Fired when a still lands, with its wallpaper's id and the path to draw.</summary>
    public event Action<string, string>? Ready;

    /// <summary>The cached still, or null — queueing a render if there is none, one at a time.</summary>
    public string? For(WallpaperEntry e)
    {
        var path = PathOf(e);
        if (File.Exists(path)) return path;
        // Only the first miss for an id queues a render; later calls return null until the render
        // is dequeued, and then a repeat call may queue it again.
        if (_queued.Add(e.Id))
            _queue.Enqueue(new(e, Width, Height, path, null, p => { if (p != null) Ready?.Invoke(e.Id, p); }));
        return null;
    }

    /// <summary>
    /// A timeline still, cached under the caller's name.
    /// It goes before the queued renders, not behind them.
    /// </summary>
    public void Still(WallpaperEntry e, int width, int height, string path, IReadOnlyDictionary<string, System.Text.Json.JsonElement>? saved, Action<string?> done)
    {
        // Rebuilds the queue with this request at the front, because a Queue can only add at the
        // tail. The caller's path is not added to the id set, so a card request for the same
        // wallpaper can still queue alongside it.
        var pending = _queue.ToList();
        _queue.Clear();
        _queue.Enqueue(new(e, width, height, path, saved, done));
        foreach (var r in pending) _queue.Enqueue(r);
    }

    /// <summary>
    /// Called once per tick: starts the next queued still, or advances the one in
    /// progress. A failure is logged and reported to the request as no path.
    /// </summary>
    public void Pump()
    {
        // Holds the request being started, because a throw inside Start can come before _job is
        // set.
        Request? failing = null;
        try
        {
            if (_job is null)
            {
                if (!_queue.TryDequeue(out var r)) return;
                // Cleared at dequeue, not on completion, so a For call made while this still
                // renders can queue the same id again.
                _queued.Remove(r.Entry.Id);
                failing = r;
                Start(r);
            }
            else Advance(_job);
        }
        catch (Exception ex)
        {
            // Names the job's request if one was created, otherwise the request that failed while
            // starting.
            _log($"still {_job?.Request?.Entry.Id ?? failing?.Entry.Id}: {ex.Message}");
            var failed = _job?.Request ?? failing;
            // Finish runs before Done, so a callback that calls Still or For sees no job in
            // progress.
            Finish();
            failed?.Done(null);
        }
    }

    void Start(Request r)
    {
        var e = r.Entry;
        var w = Library.Load(e);
        // With no saved values the schema defaults are used; otherwise the saved values are merged
        // over the schema.
        var values = r.Saved is null
            ? ConfigValue.Defaults(w.Schema)
            : ConfigStore.Merge(w.Schema, r.Saved);
        switch (e.Type)
        {
            case WallpaperType.Hlsl:
            {
                // A shader renders and saves within this tick, so it never becomes a job.
                using var program = ShaderProgram.Create(_gpu(), w.EntrySource, w.Manifest.Capabilities?.AudioReactive == true, w.Manifest.Entry);
                // The shader renders a single frame at time 12 rather than at time zero.
                var u = new Core.Shader.ShaderUniforms { Time = 12 };
                u.Apply(values, w.Schema);
                Save(r, _gpu().RenderStill(program, u, r.Width, r.Height));
                return;
            }
            case WallpaperType.Video:
                // Video needs a folder to resolve the entry file and a GPU that can decode;
                // otherwise it falls through to the unsupported error.
                if (w.Folder is { } f && _gpu().VideoCapable)
                {
                    _job = new(r) { Player = new(_gpu(), Path.Combine(f, w.Manifest.Entry.Replace('/', Path.DirectorySeparatorChar))) };
                    _job.Player.Play();
                    return;
                }
                goto default;
            case WallpaperType.Web:
                if (WebWallpaper.RuntimeVersion() is not null)
                {
                    // Off-screen: the window exists to host the page and take the capture.
                    var dt = DesktopThread.Shared;
                    var primary = Monitors.All().FirstOrDefault(m => m.Primary);
                    // The primary display's adapter LUID, for the page to render on.
                    var adapter = primary is null ? (long?)null : Gpu.AdapterFor(primary.Device)?.Item1;
                    // The window is created at -32000,-32000 so it is visible to the page but off
                    // every screen, and it is flagged so it neither activates nor shows in the
                    // taskbar.
                    var host = dt.Invoke(() => WindowClass.Get("CyvevioEngine.Thumb", false, false).Create(
                        Windows.Win32.UI.WindowsAndMessaging.WINDOW_EX_STYLE.WS_EX_TOOLWINDOW | Windows.Win32.UI.WindowsAndMessaging.WINDOW_EX_STYLE.WS_EX_NOACTIVATE,
                        Windows.Win32.UI.WindowsAndMessaging.WINDOW_STYLE.WS_POPUP | Windows.Win32.UI.WindowsAndMessaging.WINDOW_STYLE.WS_VISIBLE, -32000, -32000, r.Width, r.Height, "", null));
                    var root = w.WebRoot;
                    var content = new WebContent(
                        w.Manifest.Entry[root.Length..],
                        rel => PathSafety.IsSafe(root + rel) ? w.Read(root + rel) : null,
                        w.Manifest.Capabilities?.Network ?? [],
                        Core.Web.WebPolicy.ConfigJson(values),
                        null);
                    _job = new(r)
                    {
                        Host = host,
                        Page = dt.Run(() => WebWallpaper.CreateAsync(Native.N(host), r.Width, r.Height, content, 30, false,
                            Path.Combine(Settings.Folder, "WebView2"), _ => { }, adapter)),
                    };
                    return;
                }
                goto default;
            case WallpaperType.Image:
            {
                var b = new SingleStill(w).Pick(0);
                // Bytes are read on this thread; only the decode runs in the background.
                var raw = b.Path is null ? b.Bytes?.Invoke() : null;
                _job = new(r) { Decode = Task.Run(() => b.Path is { } path ? StillImage.DecodeCover(path, r.Width, r.Height) : StillImage.DecodeCover(raw ?? throw new FileNotFoundException(b.Name), r.Width, r.Height, b.Name)) };
                return;
            }
            default:
                throw new NotSupportedException($"{e.Type} can't be shown here");
        }
    }

    void Advance(Job job)
    {
        if (job.Decode is { } decode)
        {
            // Polled once per tick, so the tick thread never blocks on the decode.
            if (!decode.IsCompleted) return;
            var r = job.Request;
            var bytes = decode.GetAwaiter().GetResult();
            Finish();
            Save(r, bytes);
        }
        else if (job.Player is { } player)
        {
            // A player error fails the job at once instead of waiting out the video timeout.
            if (player.Error is { } e) throw new InvalidOperationException(e);
            if (player.NewFrame())
            {
                var r = job.Request;
                var bytes = _gpu().CaptureVideoFrame(player, r.Width, r.Height);
                Finish();
                Save(r, bytes);
            }
            else if (job.Clock.Elapsed > VideoTimeout)
                throw new TimeoutException("no video frame");
        }
        else if (job.Page is { } page)
        {
            if (page.IsFaulted) throw page.Exception!.GetBaseException();
            if (!page.IsCompleted)
            {
                // Creating the page shares the job clock, so 20 seconds covers startup; the settle
                // window that follows is measured on the same clock.
                if (job.Clock.Elapsed > TimeSpan.FromSeconds(20)) throw new TimeoutException("web page");
                return;
            }
            // A settle window, then the page's own capture.
            if (job.Capture is null)
            {
                // The 2.5 second settle counts from job start, so a page slower than that to
                // create is captured as soon as it is ready.
                if (job.Clock.Elapsed < WebSettle) return;
                job.Capture = Cyvevio.Platform.Desktop.DesktopThread.Shared.Run(page.Result.CaptureAsync);
            }
            else
            {
                if (job.Capture.IsFaulted) throw job.Capture.Exception!.GetBaseException();
                if (!job.Capture.IsCompleted) return;
                var r = job.Request;
                Directory.CreateDirectory(Path.GetDirectoryName(r.Path)!);
                // Written aside and moved, so the file appears complete or not at all.
                File.WriteAllBytes(r.Path + ".tmp", job.Capture.Result);
                File.Move(r.Path + ".tmp", r.Path, true);
                Finish();
                r.Done(r.Path);
            }
        }
    }

    // PNG to disk atomically, then told the path.
    static void Save(Request r, byte[] bgra)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(r.Path)!);
        Png.Write(r.Path + ".tmp", bgra, r.Width, r.Height);
        File.Move(r.Path + ".tmp", r.Path, true);
        r.Done(r.Path);
    }

    // Disposes the job's page and window on the desktop thread that owns them.
    void Finish()
    {
        if (_job is { } job)
        {
            job.Player?.Dispose();
            // A page that faulted or never finished has no result to dispose; only the window is
            // destroyed.
            var page = job.Page is { IsCompletedSuccessfully: true } t ? t.Result : null;
            var host = job.Host;
            // Posted rather than awaited, so cleanup can finish after the next job starts.
            Cyvevio.Platform.Desktop.DesktopThread.Shared.Post(() => { page?.Dispose(); if (!host.IsNull) PInvoke.DestroyWindow(host); });
        }
        _job = null;
    }

    string PathOf(WallpaperEntry e)
    {
        var stamp = e.IsFolder
            ? File.GetLastWriteTimeUtc(Path.Combine(e.Source, "manifest.json")).Ticks
            : File.GetLastWriteTimeUtc(e.Source).Ticks;
        // The key changes when the id, the source or the file time changes, so an edited file gets
        // a new name and is a miss. Only 16 hex characters (64 bits) of the hash are kept.
        var key = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{e.Id}|{e.Source}|{stamp}"))).Substring(0, 16);
        return Path.Combine(_dir, key + ".png");
    }

    sealed record Request(WallpaperEntry Entry, int Width, int Height, string Path,
        IReadOnlyDictionary<string, System.Text.Json.JsonElement>? Saved, Action<string?> Done);

    sealed class Job
    {
        public Job(Request request)
        {
            Request = request;
            Clock = Stopwatch.StartNew();
        }
        public Request Request { get; }
        public WallpaperEntry Entry => Request.Entry;
        public VideoPlayer? Player;
        public Task<WebWallpaper>? Page;
        public Task<byte[]>? Capture;
        public Task<byte[]>? Decode;
        public Windows.Win32.Foundation.HWND Host;
        public Stopwatch Clock { get; }
    }
}
