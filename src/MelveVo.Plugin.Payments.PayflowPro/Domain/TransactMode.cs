namespace MelveVo.Plugin.Payments.PayflowPro.Domain;

/// <summary>
/// Represents the payment transaction mode
/// </summary>
public enum TransactMode
{
    Authorize = 1,
    AuthorizeAndCapture = 2
}
