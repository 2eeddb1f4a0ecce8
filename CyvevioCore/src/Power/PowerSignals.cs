namespace Cyvevio.Core.Power;

/// <summary>
/// Everything the governor weighs, as one value: the platform replaces it with
/// <c>with { … }</c> on each change and compares it to skip repeats.
/// </summary>
public sealed record PowerSignals
{
    /// <summary>The user froze the wallpaper.</summary>
    public bool Frozen { get; init; }

    /// <summary>At least one wallpaper window shows. True until the first coverage check says
    /// otherwise, so the wallpaper doesn't start paused.</summary>
    public bool AnyWindowVisible { get; init; } = true;

    /// <summary>A fullscreen app or presentation covers every screen.</summary>
    public bool FullscreenCoversAll { get; init; }

    public bool ScreensAsleep { get; init; }
    public bool Locked { get; init; }
    public ThermalState Thermal { get; init; }
    public bool OnBattery { get; init; }

    /// <summary>The system's energy saver is on.</summary>
    public bool LowPower { get; init; }
}
