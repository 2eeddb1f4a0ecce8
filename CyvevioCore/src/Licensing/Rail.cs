namespace Cyvevio.Core.Licensing;

/// <summary>
/// The payment rail - a buyer owes in exactly one currency.
/// </summary>
public enum Rail
{
    /// <summary>
    /// Brl is the first member, so a default Rail is Brl.
    /// </summary>
    Brl,
    Usd,
}
