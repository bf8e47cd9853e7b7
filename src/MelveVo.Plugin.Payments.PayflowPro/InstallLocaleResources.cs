/*
 * Keeps the plugin's English locale texts in one table. Install and update both add or update
 * every entry of that table. Uninstall deletes the entries by name, then every resource under the
 * prefix it is given.
 */
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.PayflowPro;

/// <summary>
/// Installs the English text of the plugin's locale resources
/// </summary>
public static class InstallLocaleResources
{
    /// <summary>
    /// The service is resolved from EngineContext on every access and never cached, so
    /// EngineContext.Current must be set before any method here runs.
    /// </summary>
    private static ILocalizationService _localizationService => EngineContext.Current.Resolve<ILocalizationService>();

    /// <summary>
    /// Several keys here ("Payment.PayflowPro…", "testdata…") do not start with the ConfigKey
    /// prefix "Plugins.MelveVo.PayflowPro". A prefix delete alone would therefore leave them
    /// behind. The {0} and {1} placeholders are for format arguments.
    /// </summary>
    private static readonly Dictionary<string, string> _resources = new()
    {
        ["Payment.PayflowPro.Message.EmptyCart"] = "Your shopping cart is empty.",
        ["Payment.PayflowPro.Message.InvalidOrder"] = "The order total could not be calculated.",
        ["Payment.PayflowPro.Message.OrderInactive"] = "The order could not be placed.",
        ["Payment.PayflowPro.Message.ReturnHandlerException"] = "An error occurred while the order was placed: {0}",
        ["Payment.PayflowPro.Message.UnexpectedResponse"] = "The payment was not completed: Payflow Pro returned no transaction result.",
        ["Payment.PayflowPro.Message.NotConfirmed"] = "The payment was not completed: Payflow Pro did not confirm the transaction {0}.",
        ["Payment.PayflowPro.Message.OrderNotFound"] = "The order {0} was not found.",
        ["Payment.PayflowPro.Message.IncorrectAmount"] = "The amount paid does not match the order total. Order total: {0}, amount paid: {1}.",
        ["Payment.PayflowPro.Message.UnexpectedException"] = "An unexpected error occurred: {0}",
        ["Plugins.MelveVo.PayflowPro.Error.CycleInfo"] = "The recurring products of the order have different cycle lengths, periods or total cycles.",
        ["testdata.notregist"] = "This copy of the Payflow Pro plugin is not registered.",
        ["testdata.loading"] = "The licence of the Payflow Pro plugin is being checked.",
        [PayflowProDefaults.PaymentMethodDescription] = "Pay by credit card on the secure PayPal Payflow Pro page."
    };

    /// <summary>
    /// Adds the resources
    /// </summary>
    public static async Task InstallAsync()
    {
        await _localizationService.AddOrUpdateLocaleResourceAsync(_resources);
    }

    /// <summary>
    /// Brings the resources up to date
    /// </summary>
    public static async Task UpdateAsync()
    {
        // Update simply reinstalls the table, so edited texts replace the stored ones.
        await InstallAsync();
    }

    /// <summary>
    /// Removes the resources, and any other one under the plugin's prefix
    /// </summary>
    public static async Task UnInstallAsync(string configKey)
    {
        // Deleting by name comes first and catches the keys outside the prefix. The prefix delete
        // then removes everything else under configKey.
        await _localizationService.DeleteLocaleResourcesAsync(_resources.Keys.ToList());
        await _localizationService.DeleteLocaleResourcesAsync(configKey);
    }
}
