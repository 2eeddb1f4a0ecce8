namespace Cyvevio.Core.Power;

/// <summary>
/// How hard the machine is working to stay cool, early to late.
/// </summary>
/// <remarks>
/// ORDER MATTERS - something down the line asks "are we at least this hot". Adding a state means
/// deciding where it sits on the ladder, not tacking it on the end.
/// </remarks>
public enum ThermalState
{
    /// <summary>Running cool.</summary>
    Nominal,

    /// <summary>Worth noting, nothing acted on.</summary>
    Fair,

    /// <summary>The OS is taking measures to cool the system down.</summary>
    Serious,

    /// <summary>The hottest state the OS reports.</summary>
    Critical,
}
