namespace Cyvevio.Core.Licensing;

/// <summary>A hosted checkout session opened by the server (InfinitePay for Brazil, Stripe for the rest).</summary>
public sealed record Checkout(string OrderCode, string Url, string Plan);

/// <summary>Checkout helpers on the platform.</summary>
public static class Rails
{
    /// <summary>The checkout endpoint path for the rail (/checkout/infinitepay | /checkout/stripe).</summary>
    public static string Path(this Rail r) =>
        r == Rail.Brl ? "/checkout/infinitepay" : "/checkout/stripe";

    /// <summary>The default rail by interface language: starts with "pt" → BRL (InfinitePay), anything else → USD (Stripe). Comparison is case-insensitive.</summary>
    public static Rail Default(string language) =>
        language.StartsWith("pt", StringComparison.OrdinalIgnoreCase) ? Rail.Brl : Rail.Usd;

    /// <summary>Infer the rail from the server's order-code prefix: st_ → USD (Stripe), anything else → BRL (InfinitePay).</summary>
    public static Rail Of(string orderCode) =>
        orderCode.StartsWith("st_", StringComparison.Ordinal) ? Rail.Usd : Rail.Brl;
}
