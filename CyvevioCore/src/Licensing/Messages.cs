namespace Cyvevio.Core.Licensing;

/// <summary>Activation failure with the server's status.</summary>
public sealed class ActivationException(ActivationError kind, int status = 0, string? detail = null)
    : Exception(detail ?? (status == 0 ? kind.ToString() : $"{kind} ({status})"))
{
    /// <summary>
    /// Set together with the server's HTTP status and optional detail text.
    /// </summary>
    public ActivationError Kind { get; } = kind;
    public int Status { get; } = status;
    public string? Detail { get; } = detail;
}

/// <summary>Result of sending a log. <c>Reference</c> identifies the server-side request.</summary>
/// <remarks>
/// Result of <see cref="LicenseClient.SendLogsAsync"/>. On success <c>Reference</c> is the short
/// report id the backend returned; otherwise <c>Error</c> carries why and <c>Status</c> is the
/// status for an unexpected Http answer.
/// </remarks>
public sealed record LogSendResult(string? Reference, LogSendError? Error, int Status = 0);

/// <summary>Validation result for one promo code.</summary>
public sealed record CouponQuote(string Code, int Discount);
