using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using WinRTGlobalSystemMediaTransportControlsSessionManager = Windows.Media.Control.GlobalSystemMediaTransportControlsSessionManager;
using WinRTPlaybackStatus = Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackStatus;
using WinRTStreams = Windows.Storage.Streams;

namespace Cyvevio.App;

/// <summary>
/// The Windows media session, as the platform reports it: Spotify, Music,
/// Edge, and anything else that registers one.
///
/// The position is advanced here from the session's last update against the
/// wall clock while the session is playing.
/// </summary>
internal sealed class NowPlaying(Action<string> log)
{
	readonly Action<string> _log = log;
	WinRTGlobalSystemMediaTransportControlsSessionManager? _manager;
	Task? _pending;
	DateTime _next;
	string? _lastTrack;     // the track last reported
	string? _artworkTrack;  // which track the memoized artwork belongs to
	bool _sentIdle;         // the idle object is sent once, not every poll

	public void Tick(Action<string> push)
	{
		// At most one poll runs at a time; a slow session query delays the next poll instead of
		// stacking them.
		if (DateTime.UtcNow < _next || _pending is { IsCompleted: false })
			return;
		_next = DateTime.UtcNow + TimeSpan.FromSeconds(1);
		_pending = PollAsync(push);
	}

	/// The watchface restarted: nothing is remembered, so what is playing is
	/// re-sent even if it is the same track it was before.
	public void Reset()
	{
		_lastTrack = _artworkTrack = null;
		_sentIdle = false;
	}

	async Task PollAsync(Action<string> push)
	{
		try
		{
			// The manager is requested once and reused; a failed request leaves it null, so the
			// next poll tries again.
			_manager ??= await WinRTGlobalSystemMediaTransportControlsSessionManager.RequestAsync();
			var session = _manager.GetCurrentSession();
			if (session == null)
			{
				Idle(push);
				return;
			}

			var media = await session.TryGetMediaPropertiesAsync();
			if (media is null || string.IsNullOrEmpty(media.Title))
			{
				Idle(push);
				return;
			}

			var info = session.GetPlaybackInfo();
			var timeline = session.GetTimelineProperties();
			var playing = info.PlaybackStatus == WinRTPlaybackStatus.Playing;

			var position = timeline.Position.TotalSeconds;
			// LastUpdatedTime defaults to an unset early date when the player never reported one;
			// extrapolating from it would add centuries.
			if (playing && timeline.LastUpdatedTime.Year > 2000)
				position += (DateTimeOffset.Now - timeline.LastUpdatedTime).TotalSeconds
					* (info.PlaybackRate ?? 1);
			var duration = (timeline.EndTime - timeline.StartTime).TotalSeconds;
			// Without a known duration only negatives are clamped.
			position = Math.Clamp(position, 0, duration > 0 ? duration : double.MaxValue);

			// The app id is part of the key, so the same song in another player counts as a new
			// track and fetches its artwork again.
			var track = $"{session.SourceAppUserModelId}|{media.Title}|{media.Artist}|{media.AlbumTitle}";
			string? artwork = null;
			// Artwork goes out only once per track; later polls omit the key, so the receiver
			// keeps the image it already has.
			if (track != _artworkTrack && media.Thumbnail is { } thumb)
			{
				artwork = await DataUri(thumb);
				_artworkTrack = track;
			}
			_lastTrack = track;
			_sentIdle = false;

			var o = new Dictionary<string, object?>
			{
				["title"] = media.Title,
				["artist"] = media.Artist ?? "",
				["album"] = media.AlbumTitle ?? "",
				["isPlaying"] = playing,
				["position"] = Math.Round(position, 2),
				["duration"] = Math.Round(Math.Max(0, duration), 2),
				["source"] = Source(session.SourceAppUserModelId),
			};
			if (artwork != null) o["artwork"] = artwork;

			push(JsonSerializer.Serialize(o));
		}
		catch (Exception ex)
		{
			_log("now playing: " + ex.Message);
		}
	}

	void Idle(Action<string> push)
	{
		if (_sentIdle) return;
		_sentIdle = true;
		// Forgetting the track means playback that resumes afterwards re-sends its artwork.
		_lastTrack = _artworkTrack = null;
		push("{\"isPlaying\":false,\"title\":\"\",\"artist\":\"\",\"album\":\"\",\"position\":0,\"duration\":0}");
	}

	static string Source(string app) =>
		app.Contains("spotify", StringComparison.OrdinalIgnoreCase) ? "spotify" : "music";

	// The thumbnail as a data URI; null when it is empty or larger than 4 MB.
	static async Task<string?> DataUri(WinRTStreams.IRandomAccessStreamReference thumb)
	{
		using var stream = await thumb.OpenReadAsync();
		// 4 MB becomes about 5.6 MB of base64 in every push that carries it.
		if (stream.Size == 0 || stream.Size > 4 * 1024 * 1024) return null;
		var bytes = new byte[stream.Size];
		using (var reader = new WinRTStreams.DataReader(stream))
		{
			await reader.LoadAsync((uint)stream.Size);
			reader.ReadBytes(bytes);
		}
		// A missing content type is labelled PNG.
		var mime = string.IsNullOrEmpty(stream.ContentType) ? "image/png" : stream.ContentType;
		return "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
	}
}
