using System.IO;
using System.Runtime.InteropServices;
using Cyvevio.Core;
using Cyvevio.Core.Config;
using Cyvevio.Core.Package;
using Cyvevio.Core.Power;
using Cyvevio.Core.Web;
using Cyvevio.Platform;
using static Cyvevio.Platform.Desktop.DesktopScreens;
using Cyvevio.Render;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace Cyvevio.App;

/// <summary>
/// A <c>type: web</c> wallpaper—a bundled app that runs in WebView2 behind the desktop icons.
///
/// One WebView2 page per monitor, exactly like a video. Pointer input is fed to the pages only
/// while the app's pointer setting is on; the poll that feeds it lives here because the cursor
/// is shared across monitors.
/// </summary>
internal sealed class WebContentHost : Content
{
	private WebContent _content;
	/// <summary>
	/// Keyed by monitor device name; only CreateAsync fills it, and only when its generation is
	/// still current.
	/// </summary>
	private readonly Dictionary<string, WebWallpaper> _pages = [];
	private readonly Dictionary<string, Screen> _screens = [];
	/// <summary>Monitors whose page is being built on the UI thread right now. Binding is the
	/// slow part, and Step runs often—without this a slow bind would spawn a second one.</summary>
	private readonly HashSet<string> _creating = [];
	private bool _pointerWanted;
	/// <summary>
	/// Whether this app announces what's playing. Read off the manifest like the pointer binding.
	/// </summary>
	private readonly bool _nowPlaying;
	/// <summary>
	/// Bumped by <see cref="Attach"/> and <see cref="Dispose"/>, which discard every page. A
	/// <see cref="WebWallpaper.CreateAsync"/> that lands after either finds its generation is
	/// stale and disposes its page at once rather than filing it into a dictionary — no
	/// monitor is looking for it, and on a rebuild that monitor is already owed a fresh one.
	/// </summary>
	private int _generation;
	/// <summary>
	/// Screen coordinates from the last poll; null until the first poll and again after the pointer
	/// setting goes off, so the next poll always sends.
	/// </summary>
	private (int, int)? _lastPointer;
	/// <summary>
	/// Last announcement body, replayed to pages that finish building after it went out.
	/// </summary>
	private string? _lastNowPlaying;

	public WebContentHost(Gpu gpu, LoadedWallpaper w, Action<string> log, Services services) : base(gpu, w, log, services)
	{
		// No WebView2 runtime = the card is disabled and the wallpaper never reaches us.
		// Say its name instead of leaving every page black.
		if (WebWallpaper.RuntimeVersion() == null)
			throw new VideoImportException(L.S("win.web.noRuntime"));

		// Start the defaults up front: the user's settings may be partial, and a page built
		// before anyone touches the sheet should already get the slider's tick.
		IReadOnlyDictionary<string, ConfigValue> defaults = ConfigValue.Defaults(w.Schema);
		string root = w.WebRoot;
		// The manifest entry is a full path under the web root; slicing off the root's length
		// leaves the page-relative entry, e.g. root "app/" and entry "app/index.html" give
		// "index.html".
		string entry = w.Manifest.Entry[root.Length..];
		string? pointer = w.Manifest.PointerKey;
		_nowPlaying = w.Manifest.Capabilities?.NowPlaying == true;
		// Off unless the manifest names a pointer key and that key's default is a true boolean; a
		// missing or non-bool value means no polling.
		_pointerWanted = pointer is not null && defaults.GetValueOrDefault(pointer) is ConfigValue.Bool b && b.Value;
		_content = new WebContent
		(
			EntryName: entry,
			Read: rel => PathSafety.IsSafe(root + rel) ? w.Read(root + rel) : null,
			Allowlist: w.Manifest.Capabilities?.Network ?? [],
			ConfigJson: WebPolicy.ConfigJson(defaults),
			PointerKey: pointer
		);
	}

	/// <summary>
	/// About 30 polls a second while a live page wants the pointer, otherwise four a second.
	/// </summary>
	public override int WakeMs => _pointerWanted && _pages.Values.Any(p => !p.Paused) ? 33 : 250;

	public override void ApplyConfig(IReadOnlyDictionary<string, ConfigValue> values)
	{
		string json = WebPolicy.ConfigJson(values);
		// Stored before the pages are told, so a page whose build starts after this reads the new
		// JSON from _content.
		_content = _content with { ConfigJson = json };
		// Recomputed on every config change: a missing key or a non-bool value turns the pointer
		// off.
		_pointerWanted = _content.PointerKey is { } key && values.GetValueOrDefault(key) is ConfigValue.Bool b && b.Value;
		if (!_pointerWanted && _lastPointer is not null)
		{
			// Turned off: hand the press back now, rather than letting it die at the window the
			// user can't reach anyway. The next poll sees it's off and stays off.
			_lastPointer = null;
			foreach (WebWallpaper page in _pages.Values)
				On(page, static w => w.Pointer(null, null, inside: false));
		}
		foreach (WebWallpaper page in _pages.Values)
			// The page might be created a moment from now; it gets the current values then.
			On(page, w => w.ApplyConfig(json));
	}

	public override void Attach(IReadOnlyList<Screen> screens)
	{
		// The old pages were bound to no monitor specifically—but their bounds were measured
		// for the old ones, and the engine reuses "DISPLAY1" across sets.
		foreach (WebWallpaper page in _pages.Values) On(page, static w => w.Dispose());
		_pages.Clear();
		_screens.Clear();
		// A page still building is disposed when it lands—_screens no longer asks for it—and
		// its marker goes then. Leaving it here would stall the rebuild that follows this call,
		// since Step won't start a page whose marker exists.
		_creating.Clear();
		// And anything arriving later is a page for a world that's gone.
		_generation++;
		// A screen list with two entries for the same device keeps the last one.
		foreach (Screen s in screens) _screens[s.Monitor.Device] = s;
	}

	public override bool Step(IReadOnlyList<ScreenTurn> turns)
	{
		// Bring a missing page up. From here in, page ops are posted to the render thread in
		// order: the big work (WebView2 bind, pixel readback) lives on pool threads with the
		// continuation marshalled back, so a page being built streams video for every other
		// monitor while it does, and the upstream bind only blocks this monitor's list.
		foreach (ScreenTurn t in turns)
		{
			// Turns for monitors not attached here are ignored.
			if (!_screens.ContainsKey(t.Device)) continue;
			if (!_pages.TryGetValue(t.Device, out WebWallpaper? page))
			{
				// Add fails while a build for this device is in flight, so only one CreateAsync
				// runs per monitor at a time.
				if (_creating.Add(t.Device))
					_ = CreateAsync(t, _generation);
				continue;
			}

			if (t.Frozen) On(page, static w => w.Freeze());
			else if (t.Live)
			{
				// The page's paint rate comes from the turn's fps, passed through the web policy.
				int fps = RenderDirective.FrameRate(t.Fps, WallpaperType.Web);
				On(page, w => w.Resume(fps));
			}
			else On(page, static w => w.Pause());
		}

		// The pointer goes out after page state is posted, so PushPointer sees the same Live flags
		// used above.
		if (_pointerWanted)
			PushPointer(turns);

		// Bus traffic, and only while something is actually playing. Frozen counts too.
		if (_nowPlaying && turns.Any(t => t.Live || t.Frozen))
		{
			Services.NowPlaying.Tick(json =>
			{
				foreach (WebWallpaper page in _pages.Values)
					On(page, w => w.NowPlaying(json));
				// Recorded after the posts so a page filed later replays exactly what the others
				// got.
				_lastNowPlaying = json;
			});
		}

		// Always false here.
		return false;
	}

	private async Task CreateAsync(ScreenTurn t, int generation)
	{
		var started = Stopwatch.StartNew(); // timed for the log
		try
		{
			Screen s = t.Screen;
			// Snapshotted before the await: a config change during the bind reaches the page
			// through ApplyConfig's posted call instead.
			WebContent content = _content;
			(long Luid, string Name)? adapter = Gpu.AdapterFor(t.Device);
			WebWallpaper page = await Platform.Desktop.DesktopThread.Shared.Run(() => WebWallpaper.CreateAsync(
				Native.N(s.Window),
				(int)s.Monitor.Bounds.Width,
				(int)s.Monitor.Bounds.Height,
				content,
				RenderDirective.FrameRate(t.Fps, WallpaperType.Web),
				paused: !t.Live,
				// Where every page's cache lives.
				dataFolder: Path.Combine(Settings.Folder, DataFolderName),
				Log,
				// Everything goes to the chip WE render on, or WebView2's own pick when unknown.
				adapterLuid: adapter?.Luid
			));

			// Compared after the await; Attach or Dispose may have run while the page was
			// building.
			if (generation != _generation)
			{
				// Attach discarded every page while this one was building—or Dispose did, and
				// another Attach bumped us past both. File it nowhere: a page in a dictionary
				// nothing looks in would still be ticking after that too, holding its WebView2
				// open under a world the engine already let go.
				On(page, static w => w.Dispose());
				Log($"web: {Wallpaper.Manifest.Id} ready after it was replaced ({started.ElapsedMilliseconds} ms)");
				return;
			}

			// Stored only on the current generation, so _pages never holds a page from a discarded
			// screen set.
			_pages[t.Device] = page;
			// A page that finished building mid-run catches the announcement up. Posted, and
			// read here, in order—the closure holds the latest body, not the call's.
			if (_lastNowPlaying is { } np)
				On(page, w => w.NowPlaying(np));

			Log($"web: {Wallpaper.Manifest.Id} on {t.Device} via {adapter?.Name ?? "WebView2's own GPU pick"} ({started.ElapsedMilliseconds} ms)");
		}
		catch (Exception e) { Log($"web: couldn't start {Wallpaper.Manifest.Id} on {t.Device}: {e.Message}"); }
		finally { if (generation == _generation) _creating.Remove(t.Device); }
	}

	// ---- Pointer --------------------------------------------------------

	[DllImport("user32")]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool GetCursorPos(out POINT pt);

	[StructLayout(LayoutKind.Sequential)]
	private struct POINT { public int X; public int Y; }

	/// <summary>
	/// Reads the cursor and tells every page where it is. One read for the whole engine:
	/// GetCursorPos is screen-global, and nine monitors asking separately would take nine
	/// reads a tick for nothing.
	///
	/// Each page is shown its own local coordinates and whether they're actually on it:
	/// clamping instead would read a cursor one monitor over as being on the edge of this one.
	/// </summary>
	private void PushPointer(IReadOnlyList<ScreenTurn> turns)
	{
		if (!GetCursorPos(out POINT p)) return;
		if (_lastPointer == (p.X, p.Y)) return;
		_lastPointer = (p.X, p.Y);

		foreach (ScreenTurn t in turns)
		{
			if (!t.Live || !_pages.TryGetValue(t.Device, out WebWallpaper? page)) continue;
			Rect b = t.Screen.Monitor.Bounds;
			int x = p.X - (int)b.X;
			int y = p.Y - (int)b.Y;
			// Half-open range: a monitor 1920 wide at X 0 counts x 0 to 1919, and a cursor at 1920
			// belongs to the next monitor.
			bool inside = x >= 0 && y >= 0 && x < b.Width && y < b.Height;
			On(page, w => w.Pointer(x, y, inside));
		}
	}

	/// <summary>
	/// Puts work on the render thread, checking first that the page is still there. A page
	/// can be disposed by a config change between the poll and the post; the dispose is
	/// itself posted, so "still there, then queued behind a dispose" just means the user
	/// turned that wallpaper off a tick ago.
	/// </summary>
	private static void On(WebWallpaper page, Action<WebWallpaper> call) =>
		Platform.Desktop.DesktopThread.Shared.Post(() =>
		{
			// Exceptions other than these two still escape onto the render thread.
			try { call(page); }
			catch (Exception e) when (e is InvalidOperationException or COMException) { }
			// ObjectDisposedException and COMException:
			// an environment that has fallen over.
		});

	public override void Dispose()
	{
		// Clears the shared announcement state this host was ticking.
		if (_nowPlaying)
			Services.NowPlaying.Reset();
		// So that a page still booting doesn't file itself in on the way out.
		_generation++;
		foreach (WebWallpaper page in _pages.Values) On(page, static w => w.Dispose());
		_pages.Clear();
	}

    /// <summary>Set once, from the config: WebView2 profiles need a writable folder.</summary>
    public static string DataFolderName { get; set; } = "WebView2";
}
