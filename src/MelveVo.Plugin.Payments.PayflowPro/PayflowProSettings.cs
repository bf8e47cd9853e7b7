/*
 * Holds the plugin's settings. The setting service keeps each property under a key built from the
 * class and property names, and falls back to store zero when a store has no value of its own.
 */
using MelveVo.Plugin.Payments.PayflowPro.Domain;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Payments.PayflowPro;

/// <summary>
/// Represents settings of the Payflow Pro payment plugin
/// </summary>
public class PayflowProSettings : ISettings
{
    public string Partner { get; set; }

    public string Vendor { get; set; }

    public string User { get; set; }

    public string Password { get; set; }

    public bool UseSandbox { get; set; }

    /// <summary>
    /// Kept as the enum here, while the configuration model carries it as TransactModeId.
    /// </summary>
    public TransactMode TransactMode { get; set; }

    public CreateOrderMode CreateOrderMode { get; set; }

    public bool SupportMultiCurrency { get; set; }

    public decimal AdditionalFee { get; set; }

    public bool AdditionalFeePercentage { get; set; }

    public bool SkipPaymentInfo { get; set; }

    public bool showDebugInfo { get; set; }

    public string SerialNumber { get; set; }
}
