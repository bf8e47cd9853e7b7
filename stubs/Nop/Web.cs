// Stand-in for nopCommerce's Nop.Web.Framework: base controllers, the admin attribute, route providers and the start-up
// registration of the stand-in services and settings.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Stores;

namespace Nop.Web.Framework
{
    /// <summary>
    /// Supplies the framework base types and a start-up extension that registers services, with
    /// each settings object resolved per scope by blocking on the current store's id and then on
    /// the setting service.
    /// </summary>
    public static class AreaNames
    {
        public const string Admin = "Admin";
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BasePluginController : Controller
    {
        /// <summary>
        /// Returns a bare 403 status, whereas nopCommerce's AccessDeniedView redirects to the admin
        /// access-denied page.
        /// </summary>
        protected virtual IActionResult AccessDeniedView() => StatusCode(StatusCodes.Status403Forbidden);
    }

    public abstract class BasePaymentController : BasePluginController
    {
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Sign-in is not rebuilt: the stand-in store lets its one customer into the admin area</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class AuthorizeAdminAttribute : Attribute
    {
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
    }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class NopStartup
    {
        /// <summary>Registers the in-memory repositories, the stand-in services and the store's settings</summary>
        public static IServiceCollection AddNopServices(this IServiceCollection services)
        {
            services.AddHttpContextAccessor();
            services.AddSingleton<IActionContextAccessor, ActionContextAccessor>();
            services.AddSingleton(typeof(IRepository<>), typeof(Repository<>));
            services.AddScoped<IWebHelper, WebHelper>();
            services.AddScoped<IStoreContext, StoreContext>();
            services.AddScoped<IWorkContext, WorkContext>();
            services.AddScoped<ISettingService, SettingService>();
            services.AddScoped<ILocalizationService, LocalizationService>();
            services.AddScoped<IProductService, ProductService>();
            services.AddScoped<IAddressService, AddressService>();
            services.AddScoped<IGenericAttributeService, GenericAttributeService>();
            services.AddScoped<ICustomerService, CustomerService>();
            services.AddScoped<ICountryService, CountryService>();
            services.AddScoped<IStateProvinceService, StateProvinceService>();
            services.AddScoped<ICurrencyService, CurrencyService>();
            services.AddScoped<ILogger, DefaultLogger>();
            services.AddScoped<INotificationService, NotificationService>();
            services.AddScoped<IPermissionService, PermissionService>();
            services.AddScoped<IStoreService, StoreService>();
            services.AddScoped<IOrderService, OrderService>();
            services.AddScoped<IShoppingCartService, ShoppingCartService>();
            services.AddScoped<IOrderTotalCalculationService, OrderTotalCalculationService>();
            services.AddScoped<IOrderProcessingService, OrderProcessingService>();
            services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();
            // Only these three settings types are registered, whereas nopCommerce registers every
            // ISettings implementation it finds.
            return services.AddSettings<PaymentSettings>().AddSettings<TaxSettings>().AddSettings<CurrencySettings>();
        }

        /// <summary>Registers settings loaded for the current store</summary>
        public static IServiceCollection AddSettings<T>(this IServiceCollection services) where T : class, ISettings, new()
        {
            return services.AddScoped(serviceProvider =>
            {
                var storeId = serviceProvider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().Result.Id;
                return serviceProvider.GetRequiredService<ISettingService>().LoadSettingAsync<T>(storeId).Result;
            });
        }
    }
}
