namespace MelveVo.Plugin.Payments.PayflowPro;

/// <summary>
/// Represents the plugin constants
/// </summary>
public static class PayflowProDefaults
{
    /// <summary>
    /// Gets the plugin system name
    /// </summary>
    public static string SystemName => "MelveVo.Payments.PayflowPro";

    /// <summary>
    /// Gets or sets the live gateway URL (the store may point it elsewhere)
    /// </summary>
    public static string GetwayUrlLive { get; set; } = "https://payflowpro.paypal.com";

    /// <summary>
    /// Gets or sets the sandbox gateway URL
    /// </summary>
    public static string GetwayUrlSanbox { get; set; } = "https://pilot-payflowpro.paypal.com";

    /// <summary>
    /// Gets or sets the URL of the hosted checkout page
    /// </summary>
    public static string PayFlowLink { get; set; } = "https://payflowlink.paypal.com";

    /// <summary>
    /// Gets the request field that carries the order GUID
    /// </summary>
    public static string OrderGuidFieldName => "USER1";

    /// <summary>
    /// Gets the name of the route of the return handler
    /// </summary>
    public static string ReturnUrlRoute => "Plugin.Payments.PayflowPro.ReturnHandler";

    /// <summary>
    /// Gets the name of the route of a cancelled payment
    /// </summary>
    public static string CancelUrlRoute => "Plugin.Payments.PayflowPro.CancelOrder";

    /// <summary>
    /// Gets the path of the error page
    /// </summary>
    public static string ErrorPagePath => "/Plugins/PaymentPayflowPro/ErrorMessage";

    /// <summary>
    /// Gets the resource key of the payment method description
    /// </summary>
    public static string PaymentMethodDescription => "Plugins.MelveVo.PayflowPro.PaymentMethodDescription";

    /// <summary>
    /// Gets the prefix of the plugin's locale resources
    /// </summary>
    public static string ConfigKey => "Plugins.MelveVo.PayflowPro";
}
