namespace Cyvevio.Core.Licensing;

/// <summary>
/// Why a log upload didn't happen - the panel shows a sentence for each
/// rather than one generic failure.
/// </summary>
public enum LogSendError
{
    /// <summary>Nothing to send.</summary>
    NoLogs,

    /// <summary>The network didn't answer - retry when there's a connection.</summary>
    Offline,

    /// <summary>Too many uploads.</summary>
    TooMany,

    /// <summary>The server answered with an HTTP failure.</summary>
    Http,
}
