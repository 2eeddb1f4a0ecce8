namespace Cyvevio.Core.Licensing;

/// <summary>Status de um checkout.</summary>
/// <remarks>
/// Checkout payment state. Unknown (network failure, non-200, unrecognized answer) is kept
/// distinct from Pending / Inactive so the caller knows to keep polling.
/// </remarks>
public enum CheckoutStatus
{
    /// <summary>
    /// Unknown is for statuses that don't map to the other three.
    /// </summary>
    Pending,
    Paid,
    Inactive,
    Unknown,
}
