/*
 * Drives the plugin's admin pages over HTTP through StoreHost, and checks each result twice: once
 * in the returned HTML, and once in settings or resources read through a fresh service scope. The
 * tests cover install and the first configure, a per-store override of Partner, the debug log
 * file, and uninstall. Each test builds its own StoreHost and disposes it at the end, so no state
 * carries over between tests.
 */
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.PayflowPro.Tests;

/// <summary>
/// The admin's jobs, through the stand-in store
/// </summary>
public class AdminTests
{
    /// <summary>
    /// Gives the HTML-decoded value attribute of the Partner text box. Find yields an empty string
    /// when the pattern does not match.
    /// </summary>
    private static string Partner(string page) => StoreHost.Find(page, "name=\"Partner\" type=\"text\" value=\"([^\"]*)");

    private static Task<PaymentSettings> PaymentSettingsAsync(StoreHost store) =>
        store.ResolveAsync(services => services.GetRequiredService<ISettingService>().LoadSettingAsync<PaymentSettings>());

    [Fact]
    public async Task InstallActivatesTheMethod_ConfigureShowsTheDefaultsThenWhatIsSaved()
    {
        // With install: false, the constructor skips its own install POST, so the one below is the
        // first install.
        using var store = new StoreHost(install: false);
        await store.SendAsync("/Admin/Plugin/Install", new Dictionary<string, string>());
        Assert.Contains(PayflowProDefaults.SystemName, (await PaymentSettingsAsync(store)).ActivePaymentMethodSystemNames);

        // The configure address is taken from the plugin list, from the link whose text starts
        // with "all stores".
        var configureUrl = StoreHost.Find((await store.SendAsync("/Admin/Plugin")).Page, "<a href=\"([^\"]*)\">all stores");
        var page = (await store.SendAsync(configureUrl)).Page;
        // Before anything is saved, the create-order mode shows the installed default, value 2
        // (AfterPayment). ConfigureAsync later posts 1 unless told otherwise.
        Assert.Contains("<option selected=\"selected\" value=\"2\">AfterPayment</option>", page);
        Assert.Contains("The licence of the Payflow Pro plugin is being checked.", page);

        // Saves the working credentials with Partner set to MyPartner. Reloading the configure
        // page must then show that saved value.
        page = await store.ConfigureAsync(values: ("Partner", "MyPartner"));
        Assert.Contains("The plugin has been saved.", page);
        Assert.Contains("This copy of the Payflow Pro plugin is not registered.", page);
        Assert.Equal("MyPartner", Partner((await store.SendAsync(configureUrl)).Page));
    }

    [Fact]
    public async Task AnOverriddenPartnerIsKeptForItsStoreOnly_AnUntickedOneFallsBack()
    {
        using var store = new StoreHost();
        await store.ConfigureAsync(values: ("Partner", "Default"));
        // Saves Partner for store 2 with the override box ticked. Reading each scope back shows
        // that "Second" lands only on store 2.
        await store.ConfigureAsync("?storeScope=2", ("Partner", "Second"), ("Partner_OverrideForStore", "true"));
        Assert.Equal("Second", Partner((await store.SendAsync("/Admin/PayflowPro/Configure?storeScope=2")).Page));
        Assert.Equal("Default", Partner((await store.SendAsync("/Admin/PayflowPro/Configure")).Page));

        // The same post without Partner_OverrideForStore acts as an unticked box. Store 2 then
        // shows the default scope's value again.
        await store.ConfigureAsync("?storeScope=2", ("Partner", "Second"));
        Assert.Equal("Default", Partner((await store.SendAsync("/Admin/PayflowPro/Configure?storeScope=2")).Page));
    }

    [Fact]
    public async Task TheDebugLogIsWrittenDownloadedAndCleared()
    {
        using var store = new StoreHost();
        await store.ConfigureAsync(values: ("showDebugInfo", "true"));
        // The log is cleared first, so the download below can only contain what the return handler
        // writes next.
        await store.SendAsync("/Admin/PayflowProPaymentSettings/ClearLogFile");
        await store.SendAsync("/Plugins/PaymentPayflowPro/ReturnHandler?RESULT=0");

        // Fetched with Client directly, so the file's body is read as it is rather than through
        // SendAsync's redirect following.
        Assert.Contains("Start ReturnHandler", await store.Client.GetStringAsync("/Admin/PayflowProPaymentSettings/GetLogFile"));
        Assert.Contains("File has been cleared.", (await store.SendAsync("/Admin/PayflowProPaymentSettings/ClearLogFile")).Page);
        // After a clear, the download answers with "File is not found." rather than an empty file.
        Assert.Contains("File is not found.", (await store.SendAsync("/Admin/PayflowProPaymentSettings/GetLogFile")).Page);
    }

    [Fact]
    public async Task UninstallRemovesTheSettingsAndResourcesAndDeactivatesTheMethod()
    {
        using var store = new StoreHost();
        await store.ConfigureAsync();
        Assert.Contains("not installed", (await store.SendAsync("/Admin/Plugin/Uninstall", new Dictionary<string, string>())).Page);

        // A null Partner means the stored setting was deleted, not just emptied.
        Assert.Null((await store.ResolveAsync(services => services.GetRequiredService<ISettingService>().LoadSettingAsync<PayflowProSettings>())).Partner);
        // GetResourceAsync hands back the key itself when no resource exists, so this shows that
        // the resource was removed.
        Assert.Equal("testdata.loading", await store.ResolveAsync(services => services.GetRequiredService<ILocalizationService>().GetResourceAsync("testdata.loading")));
        Assert.Empty((await PaymentSettingsAsync(store)).ActivePaymentMethodSystemNames);
    }
}
