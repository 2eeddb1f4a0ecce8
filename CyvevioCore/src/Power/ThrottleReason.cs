namespace Cyvevio.Core.Power;

/// <summary>What it IS, since the user's setting already says what to DO.</summary>
public enum ThrottleReason
{
    /// <summary>Running on battery.</summary>
    Battery,

    /// <summary>The system's own low-power mode.</summary>
    LowPower,

    /// <summary>The OS's own thermal reading says the machine is warm.</summary>
    Warm,
}
