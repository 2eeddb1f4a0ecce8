namespace Cyvevio.Core.Licensing;

/// <summary>Activation failure with the server's status.</summary>
public sealed class ActivationException : Exception
{
    /// <summary>
    /// Set together with the server's HTTP status and optional detail text.
    /// </summary>
    public ActivationError Kind { get; }
    public int Status { get; }
    public string? Detail { get; }
}

/// <summary>Result of sending a log. <c>Reference</c> identifies the server-side request.</summary>
public sealed record LogSendResult(string? Reference, LogSendError? Error, int Status = 0);

/// <summary>Validation result for one promo code.</summary>
public sealed record CouponQuote(string Code, int Discount);
