// The stand-in store host for nopCommerce: registers the stand-in services and the plugin as nopCommerce loads it, seeds
// a store, and maps the stand-in of PayPal's Payflow Pro gateway, at the addresses that appsettings.json gives.
using System.Text.Json;
using MelveVo.Plugin.Payments.PayflowPro;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Mvc.Routing;

var builder = WebApplication.CreateBuilder(args);

// Only this one plugin is registered, from its assembly and its plugin.json; nopCommerce's plugin
// loader finds each plugin under the Plugins folder.
var pluginAssembly = typeof(PayflowProProcessor).Assembly;
var pluginDescriptor = JsonSerializer.Deserialize<PluginDescriptor>(
    File.ReadAllText(Path.Combine(builder.Environment.ContentRootPath, "Plugins", "MelveVo.Payments.PayflowPro", "plugin.json")));

builder.Services.AddNopServices().AddSettings<PayflowProSettings>();
builder.Services.AddScoped<IPaymentMethod>(services =>
{
    var plugin = ActivatorUtilities.CreateInstance<PayflowProProcessor>(services);
    plugin.PluginDescriptor = pluginDescriptor;
    return plugin;
});
builder.Services.AddControllersWithViews().AddRazorRuntimeCompilation().AddApplicationPart(pluginAssembly);

PayflowProDefaults.GetwayUrlLive = builder.Configuration["PayflowPro:GetwayUrlLive"];
PayflowProDefaults.GetwayUrlSanbox = builder.Configuration["PayflowPro:GetwayUrlSanbox"];
PayflowProDefaults.PayFlowLink = builder.Configuration["PayflowPro:PayFlowLink"];

var app = builder.Build();
EngineContext.Current = new NopEngine(app.Services);

void Seed<TEntity>(params TEntity[] entities) where TEntity : Nop.Core.BaseEntity
{
    foreach (var entity in entities)
        app.Services.GetRequiredService<IRepository<TEntity>>().Insert(entity);
}

Seed(new Store { Name = "Stand-in store", Url = "http://127.0.0.1:5080/" }, new Store { Name = "Second store", Url = "http://127.0.0.1:5081/" });
Seed(new Country { Name = "United States", TwoLetterIsoCode = "US" });
Seed(new StateProvince { Name = "New York", Abbreviation = "NY" });
Seed(new Address { FirstName = "John", LastName = "Smith", Email = "john@example.com", CountryId = 1, StateProvinceId = 1, City = "New York", Address1 = "21 West 52nd Street", ZipPostalCode = "10021" },
    new Address { FirstName = "Jane", LastName = "Smith", CountryId = 1, StateProvinceId = 1, City = "Albany", Address1 = "5 State Street", ZipPostalCode = "12207" });
Seed(new Customer { Email = "john@example.com", BillingAddressId = 1, ShippingAddressId = 2 });
Seed(new Currency { CurrencyCode = "USD", Rate = 1 }, new Currency { CurrencyCode = "EUR", Rate = 0.9m });
Seed(new Product { Name = "T-shirt", Price = 25m }, new Product { Name = "Coffee mug", Price = 12.5m },
    new Product { Name = "Magazine subscription", Price = 9.99m, IsRecurring = true, RecurringCycleLength = 1, RecurringCyclePeriod = RecurringProductCyclePeriod.Months, RecurringTotalCycles = 12 });

using (var scope = app.Services.CreateScope())
{
    var settingService = scope.ServiceProvider.GetRequiredService<ISettingService>();
    await settingService.SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = 1 });
    await settingService.SaveSettingAsync(new PaymentSettings());
    await scope.ServiceProvider.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(
        new Dictionary<string, string> { ["Admin.Plugins.Saved"] = "The plugin has been saved." });
}

PayflowGateway.PayflowGateway.Map(app, "/payflow/api", "/payflow/link");
// Providers run in type order here; nopCommerce's route publisher sorts them by Priority and scans
// every loaded assembly, not only the plugin's.
foreach (var routeProvider in pluginAssembly.GetTypes().Where(type => typeof(IRouteProvider).IsAssignableFrom(type)))
    ((IRouteProvider)Activator.CreateInstance(routeProvider)).RegisterRoutes(app);
app.MapControllerRoute("CheckoutCompleted", "checkout/completed/{orderId}", new { controller = "Checkout", action = "Completed" });
app.MapControllerRoute("areas", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
app.MapDefaultControllerRoute();

app.Run();

public partial class Program
{
}
