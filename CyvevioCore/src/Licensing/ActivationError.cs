namespace Cyvevio.Core.Licensing;

/// <summary>Resultado de ativar uma chave de ativação no aparelho.</summary>
public enum ActivationError
{
    /// <summary>
    /// The order defines the numeric values, so add new members only at the end.
    /// </summary>
    BackendUnavailable,
    OrderNotFound,
    OrderInactive,
    CapReached,
    Http,
    Unusable,
    NoOrder,
    Coupon,
}
