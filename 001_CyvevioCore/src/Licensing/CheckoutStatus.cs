namespace Cyvevio.Core.Licensing;

/// <summary>Status de um checkout.</summary>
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
