using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Media.Playback;
using Windows.Storage;

namespace Cyvevio.App.UI.Store;

/// <summary>A LoopingVideoView</summary>
internal sealed class ClipPlayer : Grid
{
    /// <summary>
    /// Transport controls are off and hit testing is off so the card underneath keeps every pointer
    /// event; the clip is decoration only.
    /// </summary>
    private readonly MediaPlayerElement _element = new()
    {
        Stretch = Stretch.UniformToFill,
        AreTransportControlsEnabled = false,
        IsHitTestVisible = false,
    };

    /// <summary>
    /// Null once Stop has run; Start compares against it after each await to tell whether the
    /// player it built was torn down meanwhile.
    /// </summary>
    private MediaPlayer? _player;
    private Windows.Foundation.TypedEventHandler<Windows.Media.Playback.MediaPlaybackSession, object>? _moved;
    /// <summary>
    /// Set on the media thread and read there only, so the fade is queued once per player even
    /// though PositionChanged keeps firing while it loops.
    /// </summary>
    private bool _revealed;

    public ClipPlayer(UiCatalogItem item)
    {
        IsHitTestVisible = false;
        // Opacity-0 so the still poster shows through until the first frame.
        Opacity = 0;
        Children.Add(_element);

        var clip = PreviewVideos.Clip(item);
        if (clip == null) return;
        var key = PreviewVideos.Key(item, clip);
        var local = PreviewVideos.LocalPath(key);
        // A cache miss streams from the web now and fills the cache in the background, so a later
        // hover plays from disk.
        if (local == null) PreviewVideos.FetchAsync(key, clip);
        Start(local, clip);
        // Unloading also releases the decoder, even if the card never reported the pointer
        // leaving.
        Unloaded += (_, _) => Stop();
    }

    private async void Start(string? local, Uri clip)
    {
        try
        {
            // Player first, listener second, source last: a local clip
            // can start rendering the moment it is assigned, and a
            // first frame that arrives before the listener would never
            // reveal the player.
            var player = new MediaPlayer { IsMuted = true, IsLoopingEnabled = true, AutoPlay = true };
            _player = player;
            var queue = DispatcherQueue;
            _moved = (session, _) =>
            {
                // COM call on the media's callback thread; never let an
                // exception escape into it.
                try
                {
                    // Position above zero means a frame has actually rendered; revealing earlier
                    // would fade in a black surface over the still.
                    if (_revealed || _player == null || session.Position <= TimeSpan.Zero) return;
                    _revealed = true;
                    // The fade must run on the UI thread; the null check skips it if Stop ran
                    // before the queued work.
                    queue.TryEnqueue(() => { if (_player != null) CatalogStore.Fade(this, 1, 250); });
                }
                catch (Exception) { }
            };
            player.PlaybackSession.PositionChanged += _moved;
            if (local != null)
            {
                var file = await StorageFile.GetFileFromPathAsync(local);
                // Stop may have run during the file lookup; assigning a source to a disposed
                // player would throw or leak a decoder.
                if (_player != player) return;
                // Played directly from the disk cache; no second copy.
                player.Source = Windows.Media.Core.MediaSource.CreateFromStorageFile(file);
            }
            else
            {
                player.Source = Windows.Media.Core.MediaSource.CreateFromUri(clip);
            }
            _element.SetMediaPlayer(player);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or COMException or ArgumentException)
        {
            // No HEVC decoder / file vanished / torn down meanwhile: the
            // still stays.
        }
    }

    /// <summary>Release decoders and surfaces. Safe to call repeatedly.</summary>
    public void Stop()
    {
        var player = _player;
        _player = null;
        if (player == null) return;
        try
        {
            // Unhooked first so no late PositionChanged queues a fade on a player being torn down.
            if (_moved != null) player.PlaybackSession.PositionChanged -= _moved;
            player.Pause();
            // The element is detached before the source is cleared, so it never holds a player
            // without media.
            _element.SetMediaPlayer(null);
            player.Source = null;
            player.Dispose();
        }
        catch (Exception e) when (e is COMException or ObjectDisposedException or InvalidOperationException)
        {
            // Torn down already (engine shutdown, lost GPU device).
        }
    }
}
