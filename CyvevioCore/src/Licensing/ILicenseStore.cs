namespace Cyvevio.Core.Licensing;

/// <summary>
/// What the ping state machine reads and writes - nothing more, nothing less.
/// </summary>
public interface ILicenseStore
{
    /// <summary>The ping token; null until activation.</summary>
    string? Token { get; set; }

    /// <summary>Short, human order reference - never the order id.</summary>
    string? OrderCode { get; set; }

    /// <summary>The stored key fingerprint no longer matches the device.</summary>
    bool KeyMismatch { get; set; }

    /// <summary>A payment the app still owes the proof of.</summary>
    Checkout? PendingCheckout { get; set; }

    /// <summary>When the last trustworthy answer landed.</summary>
    DateTimeOffset? LastPing { get; set; }
}
