/*
 * Carries the plugin's settings to and from the admin configuration page. Each setting has an
 * _OverrideForStore flag, which marks whether its value is kept for the store chosen by
 * ActiveStoreScopeConfiguration. The two mode enums travel as ints, next to select lists built
 * from those enums, along with page facts such as the return URL, serial number and registration
 * state.
 */
using Microsoft.AspNetCore.Mvc.Rendering;

namespace MelveVo.Plugin.Payments.PayflowPro.Models;

/// <summary>
/// Represents the configuration model
/// </summary>
public class ConfigurationModel
{
    /// <summary>
    /// Zero stands for settings shared by all stores; any other value names the store that the
    /// override flags describe.
    /// </summary>
    public int ActiveStoreScopeConfiguration { get; set; }

    public string Partner { get; set; }
    public bool Partner_OverrideForStore { get; set; }

    public string Vendor { get; set; }
    public bool Vendor_OverrideForStore { get; set; }

    public string User { get; set; }
    public bool User_OverrideForStore { get; set; }

    public string Password { get; set; }
    public bool Password_OverrideForStore { get; set; }

    public bool UseSandbox { get; set; }
    public bool UseSandbox_OverrideForStore { get; set; }

    /// <summary>
    /// Holds the TransactMode value as an int, 1 or 2, so the page can bind it to
    /// TransactModeValues.
    /// </summary>
    public int TransactModeId { get; set; }
    public bool TransactModeId_OverrideForStore { get; set; }
    public SelectList TransactModeValues { get; set; }

    public int CreateOrderModeId { get; set; }
    public bool CreateOrderModeId_OverrideForStore { get; set; }
    public SelectList CreateOrderModeValues { get; set; }

    public bool SupportMultiCurrency { get; set; }
    public bool SupportMultiCurrency_OverrideForStore { get; set; }

    public decimal AdditionalFee { get; set; }
    public bool AdditionalFee_OverrideForStore { get; set; }

    public bool AdditionalFeePercentage { get; set; }
    public bool AdditionalFeePercentage_OverrideForStore { get; set; }

    public bool SkipPaymentInfo { get; set; }
    public bool SkipPaymentInfo_OverrideForStore { get; set; }

    public string ReturnUrl { get; set; }

    public bool showDebugInfo { get; set; }

    public string SerialNumber { get; set; }

    public bool IsRegisted { get; set; }

    public string StoreUrl { get; set; }
}
