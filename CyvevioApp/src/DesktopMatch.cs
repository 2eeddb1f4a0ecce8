using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Cyvevio.Core;
using Cyvevio.Core.Catalog;
using Cyvevio.Core.Config;
using Cyvevio.Core.Power;
using Cyvevio.Platform;
using Cyvevio.Platform.Desktop;
using static Cyvevio.Platform.Desktop.DesktopScreens;
using Cyvevio.Render;

namespace Cyvevio.App;

/// <summary>
/// Keeps the Windows desktop background matching what's playing: a still of each monitor's
/// current wallpaper is rendered and set as that monitor's background, and the backgrounds
/// Windows had before are put back when the feature is turned off.
/// </summary>
internal sealed class DesktopMatch(AppController app, Thumbnails thumbs, Action<string> log)
{
	/// <summary>The stills folder: <c>&lt;appdata&gt;/Desktop/</c>.</summary>
	private static string Folder => Path.Combine(Settings.Folder, "Desktop");

	private Settings S => app.Settings;
	/// <summary>
	/// Last device-to-entry signature acted on; null forces the next Tick to treat the set as
	/// changed.
	/// </summary>
	private string? _applied;

	/// <summary>When to next rasterize, if <see cref="Tick"/> has decided to.</summary>
	private DateTime _due = DateTime.MaxValue;

	/// <summary>True while a batch of stills is being rendered and applied.</summary>
	private bool _rendering;

	/// <summary>Called once at startup: undo a previous run that was killed before it could
	/// put the wallpaper back.</summary>
	public void Recover()
	{
		if (!S.MatchDesktop && S.DesktopOriginals.Count > 0)
			Restore(S);
	}

	/// <summary>
	/// Windows Spotlight (the rotating feed) and a local image both claim the per-user
	/// wallpaper policy, and while it's set every Set silently reverts. Turning it on would do
	/// nothing at best, and show the desktop flickering between two images at worst, so the
	/// option is offered only when it can work.
	///
	/// Re-asked rather than cached because the user can untick it themselves in Settings: the
	/// idle tick will notice, and match-desktop will quietly report nothing until they do.
	/// </summary>
	public static bool Blocked
	{
		get
		{
			try { return SystemWallpaper.ManagedByWindows(); }
			// A key we can't read is no evidence of anything, and the one consequence of guessing
			// "allowed" is one failed Set that logs.
			catch (Exception) { return false; }
		}
	}

	public void SetEnabled(bool on)
	{
		if (on && Blocked)
			// The toggle is disabled; this only runs if something slipped past it, and then we
			// must still not start a feature that can do nothing.
			return;

		S.MatchDesktop = on;
		S.Save();
		if (on)
		{
			_applied = null;
			// Now, not after the settle window: this is the user asking.
			_due = DateTime.UtcNow;
		}
		else Restore(S);
	}

	public void Tick()
	{
		if (!S.MatchDesktop || _rendering)
			return; // one batch at a time: concurrent ones would each snapshot while the other has the image mid-write and delete the one still being read

		// Decide when to act, then go back to sleeping rather than polling at a rate: polling at any
		// rate exists only to find out whether something changed, and something changes
		// once a minute. What it costs was not work but wakeups, which a laptop counts.

		DateTime now = DateTime.UtcNow;
		// Signature of what every screen shows, e.g. "DISPLAY1=a|DISPLAY2=b"; a screen showing
		// nothing contributes an empty id.
		var applied = string.Join('|', app.Engine.Screens.Select(s => s.Monitor.Device + "=" + app.ShownEntry(s.Monitor.Device)?.Id));
		// Only arms the timer when none is pending, so constant changes don't keep pushing the
		// deadline out.
		if (applied != _applied && _due == DateTime.MaxValue)
			_due = now + TimeSpan.FromSeconds(2); // settle: Front lands a change in steps, and a still of one frame is a still of a transition
		if (now < _due) return;
		// Disarmed before Apply, so a change seen during the batch arms a fresh settle window.
		_due = DateTime.MaxValue;
		_applied = applied;

		Apply();
	}

	private void Apply()
	{
		IReadOnlyList<SystemWallpaper.Monitor> monitors;
		try
		{
			if (SystemWallpaper.ManagedByWindows())
			{
				// The user preference tells us this before the write does. Turn the feature off
				// with an explanation instead of letting every display mint a setting Windows
				// will overwrite while the log still claims success.
				log("desktop match: Windows manages the background; off");
				SetEnabled(false);
				return;
			}

			monitors = SystemWallpaper.Monitors();
		}
		catch (Exception e)
		{
			log("desktop match: " + e.Message);
			return;
		}

		var work = new List<(SystemWallpaper.Monitor Monitor, WallpaperEntry Entry)>();
		// Pair each of our screens with the monitor Windows knows at the same bounds, and the
		// entry it's showing.
		foreach (Screen screen in app.Engine.Screens)
		{
			Rect r = screen.Monitor.Bounds;
			// Matched by exact integer bounds; a screen whose rectangle Windows reports
			// differently is skipped.
			SystemWallpaper.Monitor me = monitors.FirstOrDefault(x => x.X == (int)r.X && x.Y == (int)r.Y && x.Width == (int)r.Width && x.Height == (int)r.Height);
			if (me == null)
				continue;

			WallpaperEntry? entry = app.ShownEntry(screen.Monitor.Device);
			if (entry is null)
				continue;
			work.Add((me, entry));
		}

		if (work.Count == 0)
			return;

		// Counts down in each callback; _rendering stays true until every still has reported,
		// including failures.
		int left = work.Count;
		_rendering = true;
		foreach ((SystemWallpaper.Monitor monitor, WallpaperEntry entry) in work)
		{
			// One slot per discovered monitor, not per catalogue id: two monitors can show the
			// same entry, and their stills would overwrite each other.
			string key = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(monitor.Id)))[..12];
            // The ticks suffix gives each still a new path, so Windows doesn't reuse a cached
            // image from an older file of the same name.
            var path = Path.Combine(Folder, $"{key}-{DateTime.UtcNow.Ticks}.png");
			thumbs.Still(entry, monitor.Width, monitor.Height, path, S.Configs.GetValueOrDefault(entry.Id), done =>
			{
				try
				{
					// Re-checks the setting: the feature may have been turned off while the still
					// was rendering.
					if (done is not null && S.MatchDesktop)
					{
                        // Remember what Windows had before we touched it, once, so turning
                        // this off can put it back. An empty string stands for no background.
						if (!S.DesktopOriginals.ContainsKey(monitor.Id))
						{
							S.DesktopOriginals[monitor.Id] = SystemWallpaper.Get(monitor.Id) ?? "";
							S.Save();
						}
						SystemWallpaper.Set(monitor.Id, done);
						// Only this monitor's older stills are removed; the one just applied is
						// kept.
						foreach (var f in Directory.EnumerateFiles(Folder, key + "-*.png").Where(f => f != done))
							try { File.Delete(f); }
							catch (IOException) { } // held by Explorer; next batch
						log("desktop match: " + entry.Id + " on " + monitor.Id[..Math.Min(40, monitor.Id.Length)]);
					}
				}
				catch (Exception e) { log("desktop match: " + e.Message); }
				finally { if (--left == 0) _rendering = false; } // all batches done: the paper has settled
			});
		}
	}

	/// <summary>
	/// Puts back the backgrounds recorded in <see cref="Settings.DesktopOriginals"/>,
	/// monitor by monitor, and forgets them. Static because two callers need it without a live
	/// <see cref="DesktopMatch"/>—turning match-desktop off, and the crash recovery that has
	/// to run before one exists. It also deletes the "Desktop\" stills folder.
	/// </summary>
	public static void Restore(Settings s)
	{
		// Copied first because entries are cleared below after the loop.
		foreach ((string Monitor, string Path) in s.DesktopOriginals.ToList())
		{
			try
			{
				// An original that no longer exists comes back as no background rather than a
				// path Windows can't load.
				SystemWallpaper.Set(Monitor, Path.Length > 0 && File.Exists(Path) ? Path : "");
			}
			// One monitor gone or one file deleted should not leave the rest of the paper
			// pointing at our rasterization.
			catch (Exception) { }
		}

		// Forgotten even if some Sets failed, so a later run won't retry them.
		s.DesktopOriginals.Clear();
		s.Save();

		try { if (Directory.Exists(Folder)) Directory.Delete(Folder, true); }
		catch (IOException) { } // Explorer still reading the current one; it goes next restore
	}
}
