namespace Cyvevio.Core.Power;

/// <summary>
/// Frozen outranks Paused in ToString, so a frozen directive reads FROZEN whatever Fps holds.
/// </summary>
public readonly record struct RenderDirective(bool Paused, int Fps, bool Frozen = false)
{
    public override string ToString() =>
        Frozen ? "FROZEN" : Paused ? "PAUSED" : $"RUNNING @ {Fps}fps";

    /// <summary>
    /// Web wallpapers run at half rate but never below 1: fps 30 gives 15, fps 1 gives 1.
    /// </summary>
    public static int FrameRate(int fps, Package.WallpaperType kind) =>
        kind == Package.WallpaperType.Web ? Math.Max(1, fps / 2) : fps;
}

public static class GovernorLogic
{
    /// <summary>The frame rate with nothing holding it back.</summary>
    public const int FullFps = 60;

    /// <summary>The frame rate while any <see cref="Throttles"/> reason holds.</summary>
    public const int ThrottledFps = 30;

    /// <summary>
    /// The directive for these signals: paused when <see cref="Pause"/> finds a reason, otherwise
    /// running at <see cref="FullFps"/>, or <see cref="ThrottledFps"/> when throttled.
    /// </summary>
    public static RenderDirective Decide(PowerSignals s, BatteryBehavior battery) =>
        new(Pause(s, battery) is not null, Throttles(s, battery).Count > 0 ? ThrottledFps : FullFps, s.Frozen);

    /// <summary>
    /// First match wins, so the order fixes which single reason is reported when several signals
    /// hold at once; null means keep rendering.
    /// </summary>
    public static PauseReason? Pause(PowerSignals s, BatteryBehavior battery)
    {
        if (s.Frozen) return PauseReason.Frozen;
        if (!s.AnyWindowVisible) return PauseReason.Covered;
        if (s.FullscreenCoversAll) return PauseReason.Fullscreen;
        if (s.ScreensAsleep) return PauseReason.Asleep;
        if (s.Locked) return PauseReason.Locked;
        if (s.Thermal == ThermalState.Critical) return PauseReason.Hot;
        if (s.OnBattery && battery == BatteryBehavior.Pause) return PauseReason.Battery;
        return null;
    }

    /// <summary>
    /// Unlike Pause, every matching reason is collected; an empty list means no throttling.
    /// </summary>
    public static List<ThrottleReason> Throttles(PowerSignals s, BatteryBehavior battery)
    {
        var list = new List<ThrottleReason>();
        if (s.OnBattery && battery == BatteryBehavior.Throttle) list.Add(ThrottleReason.Battery);
        if (s.LowPower) list.Add(ThrottleReason.LowPower);
        if (s.Thermal == ThermalState.Serious) list.Add(ThrottleReason.Warm);
        return list;
    }
}
