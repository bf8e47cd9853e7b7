namespace MelveVo.Plugin.Payments.PayflowPro.Domain;

/// <summary>
/// Represents when the order is created: before the customer pays, or after the payment
/// </summary>
public enum CreateOrderMode
{
    BeforePayment = 1,
    AfterPayment = 2
}
