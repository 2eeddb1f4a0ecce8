/*
 * Tests GovernorLogic, which turns PowerSignals and the battery setting into a RenderDirective. It
 * picks the single pause reason that wins and lists every throttle reason that applies.
 * RenderDirective.FrameRate is tested too. Signals are records derived with with-expressions from
 * the all-default Calm value.
 */
using Cyvevio.Core.Package;
using Cyvevio.Core.Power;

namespace Cyvevio.Core.Tests;

/// <summary>The power rules: when the wallpaper pauses, when it slows down, and how fast it runs.</summary>
public class PowerTests
{
    static readonly PowerSignals Calm = new();

    [Fact]
    public void TheGovernorRunsPausesOrThrottles()
    {
        // Calm signals run at 60 fps even under the Pause setting.
        Assert.Equal(new RenderDirective(false, 60), GovernorLogic.Decide(Calm, BatteryBehavior.Pause));

        var battery = Calm with { OnBattery = true };
        Assert.Equal(new RenderDirective(true, 60), GovernorLogic.Decide(battery, BatteryBehavior.Pause));
        Assert.Equal(new RenderDirective(false, 30), GovernorLogic.Decide(battery, BatteryBehavior.Throttle));
        Assert.Equal(new RenderDirective(false, 60), GovernorLogic.Decide(battery, BatteryBehavior.Full));
        // Frozen pauses even with Full battery behaviour, and it also sets the directive's third
        // field.
        Assert.Equal(new RenderDirective(true, 60, true), GovernorLogic.Decide(Calm with { Frozen = true }, BatteryBehavior.Full));
    }

    [Fact]
    public void OnePauseReasonIsToldInOrderOfWeight()
    {
        var s = new PowerSignals
        {
            Frozen = true, AnyWindowVisible = false, FullscreenCoversAll = true, ScreensAsleep = true, Locked = true,
            Thermal = ThermalState.Critical, OnBattery = true,
        };
        var told = new List<PauseReason?>();
        // Each pass takes the reported reason, clears just that signal and asks again until none
        // is left, which records the full precedence.
        for (var reason = GovernorLogic.Pause(s, BatteryBehavior.Pause); reason is not null; reason = GovernorLogic.Pause(s, BatteryBehavior.Pause))
        {
            told.Add(reason);
            // Critical heat is a pause reason and setting Fair clears it; the default arm clears
            // the battery signal.
            s = reason switch
            {
                PauseReason.Frozen => s with { Frozen = false },
                PauseReason.Covered => s with { AnyWindowVisible = true },
                PauseReason.Fullscreen => s with { FullscreenCoversAll = false },
                PauseReason.Asleep => s with { ScreensAsleep = false },
                PauseReason.Locked => s with { Locked = false },
                PauseReason.Hot => s with { Thermal = ThermalState.Fair },
                _ => s with { OnBattery = false },
            };
        }
        Assert.Equal([PauseReason.Frozen, PauseReason.Covered, PauseReason.Fullscreen, PauseReason.Asleep, PauseReason.Locked, PauseReason.Hot, PauseReason.Battery], told);
    }

    [Fact]
    public void EveryThrottleReasonIsCollected()
    {
        var s = Calm with { OnBattery = true, LowPower = true, Thermal = ThermalState.Serious };
        // Battery throttles only under the Throttle setting, and Serious heat adds Warm.
        Assert.Equal([ThrottleReason.Battery, ThrottleReason.LowPower, ThrottleReason.Warm], GovernorLogic.Throttles(s, BatteryBehavior.Throttle));
        Assert.Equal([ThrottleReason.LowPower, ThrottleReason.Warm], GovernorLogic.Throttles(s, BatteryBehavior.Pause));
        // Critical heat pauses instead, so it adds no throttle.
        Assert.Empty(GovernorLogic.Throttles(Calm with { Thermal = ThermalState.Critical }, BatteryBehavior.Throttle));
    }

    /// <summary>
    /// Web halves the rate but never below 1: 60 gives 30 and 1 stays 1. Hlsl keeps its rate.
    /// </summary>
    [Theory]
    [InlineData(60, WallpaperType.Web, 30)]
    [InlineData(1, WallpaperType.Web, 1)]
    [InlineData(30, WallpaperType.Hlsl, 30)]
    public void WebPagesRunAtHalfRate(int fps, WallpaperType type, int expected) => Assert.Equal(expected, RenderDirective.FrameRate(fps, type));
}
