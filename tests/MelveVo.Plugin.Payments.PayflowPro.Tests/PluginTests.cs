/*
 * Builds the plugin's classes directly from a service provider, with no web host, and calls them
 * in-process. The provider combines the Nop services, the plugin's settings and a URL helper
 * factory. EngineContext.Current is set to it, so code that resolves services through the engine
 * finds the same instances. xUnit builds a new instance for each test, so every test starts with a
 * fresh provider and a single store.
 */
using MelveVo.Plugin.Payments.PayflowPro.Extentions;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Payments.PayflowPro.Tests;

/// <summary>
/// The plugin's classes built with the stand-in services, as the store joins them
/// </summary>
public class PluginTests
{
    private readonly IServiceProvider _services;

    public PluginTests()
    {
        _services = new ServiceCollection().AddNopServices().AddSettings<PayflowProSettings>()
            .AddSingleton<IUrlHelperFactory, UrlHelperFactory>().BuildServiceProvider();
        // Code that reaches services through EngineContext rather than through constructor
        // injection resolves from this provider.
        EngineContext.Current = new NopEngine(_services);
        _services.GetRequiredService<IRepository<Store>>().Insert(new Store { Name = "Store", Url = "http://localhost/" });
    }

    private T Get<T>() => _services.GetRequiredService<T>();

    [Fact]
    public async Task InstallSavesTheDefaultsAddsTheResourcesAndActivatesTheMethod_UninstallUndoesIt()
    {
        // ActivatorUtilities fills the processor's constructor from the provider. The descriptor
        // is set by hand because no plugin loader runs here.
        var processor = ActivatorUtilities.CreateInstance<PayflowProProcessor>(_services);
        processor.PluginDescriptor = new PluginDescriptor { SystemName = PayflowProDefaults.SystemName };

        await processor.InstallAsync();

        var settings = await Get<ISettingService>().LoadSettingAsync<PayflowProSettings>();
        Assert.Equal(Domain.CreateOrderMode.AfterPayment, settings.CreateOrderMode);
        Assert.Equal(Domain.TransactMode.AuthorizeAndCapture, settings.TransactMode);
        // After install, the key resolves to installed text rather than to the key itself.
        Assert.NotEqual("testdata.loading", await Get<ILocalizationService>().GetResourceAsync("testdata.loading"));
        Assert.Contains(PayflowProDefaults.SystemName, (await Get<ISettingService>().LoadSettingAsync<PaymentSettings>()).ActivePaymentMethodSystemNames);

        await processor.UninstallAsync();

        // Uninstall must delete the CreateOrderMode setting itself, not only reset its value.
        Assert.False(await Get<ISettingService>().SettingExistsAsync(settings, x => x.CreateOrderMode));
        Assert.Equal("testdata.loading", await Get<ILocalizationService>().GetResourceAsync("testdata.loading"));
        Assert.Empty((await Get<ISettingService>().LoadSettingAsync<PaymentSettings>()).ActivePaymentMethodSystemNames);
    }

    [Theory]
    [InlineData(1, 1, "", 1)]
    [InlineData(1, 2, "Plugins.MelveVo.PayflowPro.Error.CycleInfo", 0)]
    [InlineData(0, 0, "", 0)]
    public async Task RecurringCycleInfoIsSharedByTheRecurringProducts(int firstCycleLength, int secondCycleLength, string errorKey, int expectedCycleLength)
    {
        // Installs the plugin's resources, from which the expected error text below is read.
        await InstallLocaleResources.InstallAsync();
        var products = Get<IRepository<Product>>();
        // A non-recurring product is always in the order and must not affect the result.
        products.Insert(new Product { Name = "Plain" });
        foreach (var length in new[] { firstCycleLength, secondCycleLength })
            products.Insert(new Product { IsRecurring = length > 0, RecurringCycleLength = length, RecurringCyclePeriod = RecurringProductCyclePeriod.Months, RecurringTotalCycles = 12 });
        var order = new Order();
        Get<IRepository<Order>>().Insert(order);
        foreach (var product in products.Table)
            Get<IRepository<OrderItem>>().Insert(new OrderItem { OrderId = order.Id, ProductId = product.Id, Quantity = 1 });

        var (error, cycleLength, cyclePeriod, totalCycles) = await order.GetRecurringCycleInfoAsync();

        // With no error the method gives an empty string, not null.
        Assert.Equal(errorKey == "" ? "" : await Get<ILocalizationService>().GetResourceAsync(errorKey), error);
        Assert.Equal(expectedCycleLength, cycleLength);
        Assert.Equal(expectedCycleLength == 0 ? RecurringProductCyclePeriod.Days : RecurringProductCyclePeriod.Months, cyclePeriod);
        Assert.Equal(expectedCycleLength == 0 ? 0 : 12, totalCycles);
    }
}
