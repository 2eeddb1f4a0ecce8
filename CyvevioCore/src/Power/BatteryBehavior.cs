namespace Cyvevio.Core.Power;

/// <summary>
/// What the user asked for on battery.
/// </summary>
public enum BatteryBehavior
{
    /// <summary>Nothing moves on battery.</summary>
    Pause,

    /// <summary>Runs at a lower frame rate.</summary>
    Throttle,

    /// <summary>Runs as it does on power.</summary>
    Full,
}
