/*
 * Plays a looping onboarding track from the app's Assets/Sounds folder and fades its volume with
 * dispatcher timers. Start creates a single player at volume zero and, unless muted, ramps it to
 * 0.45 over three seconds. SetMuted ramps between zero and that level, and Stop detaches the
 * player at once and disposes it only after a 1.2-second fade-out. Every fade goes through Ramp,
 * which keeps the current player's timer in _fade so that a new fade cancels the running one.
 * Without a dispatcher queue on the calling thread, volumes are set instantly instead.
 */
using System.IO;
using Microsoft.UI.Dispatching;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace Cyvevio.App.UI.Store.Onboarding;

/// <summary>Háttérzene a welcome alatt: loop, 3 mp-es fade-in, leállításkor 1,2 mp-es fade-out.</summary>
internal sealed class OnboardingSound
{
    /// <summary>
    /// Unmuted target volume on MediaPlayer's 0 to 1 scale.
    /// </summary>
    private const double Level = 0.45;

    /// <summary>
    /// Null when nothing is playing. Stop clears it before fading out, so SetMuted ignores a
    /// fading-out player and Start can create a fresh one during that fade.
    /// </summary>
    private MediaPlayer _player;
    /// <summary>
    /// Timer of the latest fade on _player. The fade-out Stop starts for a detached player is not
    /// stored here.
    /// </summary>
    private DispatcherQueueTimer _fade;

    public void Start(bool muted)
    {
        if (_player is not null)
            return;
        try
        {
            var path = Path.Combine(Settings.AppFolder, "Assets", "Sounds", "onboarding.m4a");
            if (!File.Exists(path))
                return;
            _player = new MediaPlayer
            {
                IsLoopingEnabled = true,
                Volume = 0,
                AudioCategory = MediaPlayerAudioCategory.GameMedia,
                Source = MediaSource.CreateFromUri(new Uri(path)),
            };
            _player.Play();
            if (!muted)
                Ramp(Level, 3.0);
        }
        catch (Exception)
        {
            // After any failure there is no player, so SetMuted and Stop do nothing and a later
            // Start can retry.
            _player = null;
        }
    }

    public void SetMuted(bool muted)
    {
        if (_player is null)
            return;
        Ramp(muted ? 0 : Level, 0.6);
    }

    public void Stop()
    {
        var player = _player;
        if (player is null)
            return;
        _player = null;
        Ramp(0, 1.2, player, () =>
        {
            player.Pause();
            player.Dispose();
        });
    }

    /// <summary>Smoothstep ease, 30 Hz, folytonosan a jelenlegi hangerőről induló közelítés (spam-biztos).</summary>
    private void Ramp(double target, double seconds, MediaPlayer player = null, Action done = null)
    {
        var p = player ?? _player;
        if (p is null)
            return;
        // Only one fade runs at a time on the current player; a new ramp cancels the previous one
        // and starts from the current volume, so repeated calls never jump.
        _fade?.Stop();
        var q = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        if (q is null)
        {
            p.Volume = target;
            done?.Invoke();
            return;
        }
        var from = p.Volume;
        // At 30 ticks per second, 3.0 s gives 90 steps, 0.6 s gives 18 and 1.2 s gives 36.
        // Math.Max keeps at least one step so k always reaches 1.
        var steps = Math.Max(1, (int)(seconds * 30));
        var i = 0;
        var t = q.CreateTimer();
        // Only fades on the current player are made cancellable. The Stop fade runs to its end, so
        // its dispose callback still fires.
        if (player is null)
            _fade = t;
        t.Interval = TimeSpan.FromMilliseconds(33);
        t.Tick += (_, _) =>
        {
            var k = Math.Min(1.0, ++i / (double)steps);
            try
            {
                // Smoothstep k²(3−2k) starts and ends slowly. For example, fading 0 to 0.45 over
                // 90 steps, tick 45 gives k = 0.5 and a volume of 0.225.
                p.Volume = from + ((target - from) * k * k * (3.0 - 2.0 * k));
            }
            catch
            {
            }
            if (k < 1.0)
                return;
            t.Stop();
            done?.Invoke();
        };
        t.Start();
    }
}
