using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Power;
using Windows.Win32.UI.Shell;
using Cyvevio.Core.Power;
using Cyvevio.Platform.Desktop;

namespace Cyvevio.Platform.Power;

/// <summary>
/// Gathers every fact WorkerW won't report and hands the policy to
/// <see cref="GovernorLogic"/>.
/// </summary>
public sealed class WindowsGovernor : IDisposable
{
    const int PollMs = 1000;

    readonly DesktopScreens _screens;
    readonly OcclusionTracker _occlusion;

    /// Only ever changed by an event from <see cref="MessageWindow"/>, or recomputed
    /// here.
    PowerSignals _signals;

    /// Next time the user notification state is polled.
    long _nextPoll;

    public event Action<RenderDirective>? Changed;
    public event Action<string>? Log;

    /// The user's policy for battery — what we do *on* battery is theirs to choose.
    public BatteryBehavior Battery
    {
        get;
        // Any change is applied at once by recomputing the directive.
        set { field = value; Recompute(); }
    } = BatteryBehavior.Throttle;

    /// <summary>
    /// Starts unpaused at 60 until the first Recompute replaces it.
    /// </summary>
    public RenderDirective Directive { get; private set; } = new(false, 60, false);
    public PowerSignals Signals => _signals;

    /// device name → is it covered right now.
    public IReadOnlyDictionary<string, bool> Covered => _covered;
    public QUERY_USER_NOTIFICATION_STATE UserState { get; private set; }
    public List<OcclusionTracker.Coverer> Coverers { get; private set; } = [];

    /// Replaced wholesale on each occlusion recompute, never edited — the UI reads
    /// it between them, and a dictionary that changes mid-read is a crash.
    Dictionary<string, bool> _covered = [];

    public WindowsGovernor(MessageWindow messages, DesktopScreens screens, Func<HWND, bool> isOurs)
    {
        _screens = screens;
        _occlusion = new OcclusionTracker(isOurs);
        _signals = InitialPowerSignals();

        messages.SessionLockChanged += locked =>
            Set(_signals with { Locked = locked }, $"session {(locked ? "locked" : "unlocked")}");
        messages.PowerSettingChanged += OnPowerSetting;

        screens.Changed += _ =>
        {
            _occlusion.MarkDirty();
        };

        Recompute();
    }

    /// Battery and power-saver state at startup; later changes arrive as power
    /// setting notifications.
    static PowerSignals InitialPowerSignals()
    {
        // ACLineStatus 0 means offline, so an unknown status (255) counts as mains power.
        PInvoke.GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);

        return new PowerSignals
        {
            OnBattery = status.ACLineStatus == 0,
            LowPower = (status.SystemStatusFlag & 1) != 0
        };
    }

    void OnPowerSetting(Guid setting, uint value)
    {
        if (setting == PowerGuids.ConsoleDisplayState)
        {
            // Display state 0 is off; any other value, dimmed included, counts as awake.
            Set(_signals with { ScreensAsleep = value == 0 }, $"display state {value}");
        }
        else if (setting == PowerGuids.AcDcPowerSource)
        {
            Set(_signals with { OnBattery = value != 0 }, $"power source {(value == 0 ? "AC" : "battery")}");
        }
        else if (setting == PowerGuids.EnergySaverStatus || setting == PowerGuids.PowerSavingStatus)
        {
            Set(_signals with { LowPower = value != 0 }, $"energy saver {value}");
        }
    }

    public void SetFrozen(bool frozen) => Set(_signals with { Frozen = frozen }, frozen ? "frozen" : "unfrozen");

    /// Dry-run only.
    public void Inject(PowerSignals signals, string why) => Set(signals, $"injected: {why}");

    void Set(PowerSignals next, string why)
    {
        // Records compare by value, so a repeated event neither logs nor recomputes.
        if (next == _signals)
        {
            return;
        }

        _signals = next;
        Log?.Invoke(why);
        Recompute();
    }

    /// Driven by the engine's tick, because WorkerW has no event for "is something on
    /// top of me" — that answer comes from a hook we install and an enumeration we run.
    public void Tick()
    {
        long now = Environment.TickCount64;

        // The notification state is polled at most once every PollMs, but a poll also forces an
        // occlusion pass even when no WinEvent arrived.
        bool poll = now >= _nextPoll;

        if (poll)
        {
            _nextPoll = now + PollMs;

            PInvoke.SHQueryUserNotificationState(out QUERY_USER_NOTIFICATION_STATE state);

            if (state != UserState)
            {
                UserState = state;
                Log?.Invoke($"user notification state {state}");
                // A fullscreen or presentation change can alter coverage without a window event
                // the hook sees.
                _occlusion.MarkDirty();
            }
        }

        if (!_occlusion.Dirty && !poll)
        {
            return;
        }

        Dictionary<string, bool> covered = _occlusion.Compute(_screens.Screens.Select(s => s.Monitor), out List<OcclusionTracker.Coverer> coverers);
        Coverers = coverers;

        foreach ((string device, bool now_covered) in covered)
        {
            // A device missing from the previous map counts as visible, so one first seen covered
            // is logged.
            if (_covered.GetValueOrDefault(device) != now_covered)
            {
                Log?.Invoke($"{device} {(now_covered ? "covered" : "visible")}" +
                            (now_covered ? $" by {string.Join(", ", coverers.Select(x => x.Class).Distinct().Take(3))}" : ""));
            }
        }

        // A new map is assigned instead of editing the old one, so readers never see it change
        // under them.
        _covered = covered;

        bool fullscreen = UserState is QUERY_USER_NOTIFICATION_STATE.QUNS_RUNNING_D3D_FULL_SCREEN
            or QUERY_USER_NOTIFICATION_STATE.QUNS_PRESENTATION_MODE;

        // With no screens, the wallpaper is treated as visible so coverage alone can't pause it.
        bool anyVisible = _screens.Screens.Count == 0 || covered.Values.Any(c => !c);
        Set(_signals with { AnyWindowVisible = anyVisible, FullscreenCoversAll = fullscreen }, "coverage");
    }

    /// Whether this *screen's* draw should happen at all.
    public bool ShouldDraw(string device) =>
        !Directive.Paused && !_covered.GetValueOrDefault(device);

    void Recompute()
    {
        RenderDirective d = GovernorLogic.Decide(_signals, Battery);

        if (d == Directive)
        {
            return;
        }

        Directive = d;
        Log?.Invoke(
            $"directive → {d}{(GovernorLogic.Pause(_signals, Battery) is { } r ? $" ({r})" : "")}" +
            $"{(GovernorLogic.Throttles(_signals, Battery) is { Count: > 0 } ts ? $" (throttled: {string.Join(", ", ts)})" : "")}");
        Changed?.Invoke(d);
    }

    public void Dispose() => _occlusion.Dispose();
}
