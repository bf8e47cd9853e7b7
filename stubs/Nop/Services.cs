// Stand-in for nopCommerce's Nop.Services: localization, catalog, addresses, customers, currencies, log, notifications,
// permissions and stores, kept in memory.
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services
{
    public static class Extensions
    {
        /// <summary>The values of an enum as a select list, by name</summary>
        public static Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true) where TEnum : struct, Enum
        {
            // Names are the raw enum names here; nopCommerce localizes each name through its
            // resources and can exclude values.
            var values = Enum.GetValues<TEnum>().Select(value => new { ID = Convert.ToInt32(value), Name = value.ToString() });
            return Task.FromResult(new SelectList(values, "ID", "Name", markCurrentAsSelected ? Convert.ToInt32(enumObj) : null));
        }
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources);
        Task DeleteLocaleResourcesAsync(IList<string> resourceNames);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix);
    }

    /// <summary>One language; a missing resource reads as its key</summary>
    public class LocalizationService(IRepository<LocaleStringResource> resources) : ILocalizationService
    {
        public Task<string> GetResourceAsync(string resourceKey)
        {
            var resource = resources.Table.FirstOrDefault(r => r.ResourceName.Equals(resourceKey, StringComparison.OrdinalIgnoreCase));
            return Task.FromResult(resource?.ResourceValue ?? resourceKey);
        }

        public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resourcesToAdd)
        {
            await DeleteLocaleResourcesAsync(resourcesToAdd.Keys.ToList());
            foreach (var (name, value) in resourcesToAdd)
                resources.Insert(new LocaleStringResource { ResourceName = name, ResourceValue = value });
        }

        public Task DeleteLocaleResourcesAsync(IList<string> resourceNames)
        {
            resources.Delete(r => resourceNames.Contains(r.ResourceName, StringComparer.OrdinalIgnoreCase));
            return Task.CompletedTask;
        }

        public Task DeleteLocaleResourcesAsync(string resourceNamePrefix)
        {
            resources.Delete(r => r.ResourceName.StartsWith(resourceNamePrefix, StringComparison.OrdinalIgnoreCase));
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
        Task<IList<Product>> GetProductsByIdsAsync(int[] productIds);
    }

    public class ProductService(IRepository<Product> products) : IProductService
    {
        public Task<Product> GetProductByIdAsync(int productId) => Task.FromResult(products.Table.FirstOrDefault(p => p.Id == productId));

        public Task<IList<Product>> GetProductsByIdsAsync(int[] productIds) =>
            Task.FromResult<IList<Product>>(products.Table.Where(p => productIds.Contains(p.Id)).ToList());
    }
}

namespace Nop.Services.Common
{
    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
    }

    public class AddressService(IRepository<Address> addresses) : IAddressService
    {
        public Task<Address> GetAddressByIdAsync(int addressId) => Task.FromResult(addresses.Table.FirstOrDefault(a => a.Id == addressId));
    }

    public interface IGenericAttributeService
    {
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0);
    }

    public class GenericAttributeService(IRepository<GenericAttribute> attributes) : IGenericAttributeService
    {
        private static Func<GenericAttribute, bool> Matches(BaseEntity entity, string key, int storeId) =>
            a => a.EntityId == entity.Id && a.KeyGroup == entity.GetType().Name && a.Key == key && a.StoreId == storeId;

        public Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            // Always inserts the JSON form, so a null or empty value is stored too; nopCommerce
            // converts values to plain strings and deletes the attribute instead of saving an
            // empty one.
            attributes.Delete(Matches(entity, key, storeId));
            attributes.Insert(new GenericAttribute { EntityId = entity.Id, KeyGroup = entity.GetType().Name, Key = key, Value = JsonSerializer.Serialize(value), StoreId = storeId });
            return Task.CompletedTask;
        }

        public Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0)
        {
            var attribute = attributes.Table.FirstOrDefault(Matches(entity, key, storeId));
            return Task.FromResult(attribute == null ? default : JsonSerializer.Deserialize<TPropType>(attribute.Value));
        }
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
    }

    public class CustomerService(IRepository<Customer> customers) : ICustomerService
    {
        public Task<Customer> GetCustomerByIdAsync(int customerId) => Task.FromResult(customers.Table.FirstOrDefault(c => c.Id == customerId));
    }
}

namespace Nop.Services.Directory
{
    public interface ICountryService
    {
        Task<Country> GetCountryByAddressAsync(Address address);
    }

    public class CountryService(IRepository<Country> countries) : ICountryService
    {
        public Task<Country> GetCountryByAddressAsync(Address address) => Task.FromResult(countries.Table.FirstOrDefault(c => c.Id == address?.CountryId));
    }

    public interface IStateProvinceService
    {
        Task<StateProvince> GetStateProvinceByAddressAsync(Address address);
    }

    public class StateProvinceService(IRepository<StateProvince> states) : IStateProvinceService
    {
        public Task<StateProvince> GetStateProvinceByAddressAsync(Address address) => Task.FromResult(states.Table.FirstOrDefault(s => s.Id == address?.StateProvinceId));
    }

    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
        Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
        Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency);
    }

    public class CurrencyService(IRepository<Currency> currencies) : ICurrencyService
    {
        public Task<Currency> GetCurrencyByIdAsync(int currencyId) => Task.FromResult(currencies.Table.FirstOrDefault(c => c.Id == currencyId));

        public Task<Currency> GetCurrencyByCodeAsync(string currencyCode) =>
            Task.FromResult(currencies.Table.FirstOrDefault(c => c.CurrencyCode.Equals(currencyCode, StringComparison.OrdinalIgnoreCase)));

        /// <summary>
        /// Multiplies by the target rate alone, so 25.00 converted to EUR at 0.9 gives 22.50;
        /// nopCommerce also divides by the rate of the primary exchange rate currency, so the
        /// results match only when that rate is 1.
        /// </summary>
        public Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency) => Task.FromResult(amount * targetCurrency.Rate);
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
    }

    public class DefaultLogger(IRepository<Log> logs) : ILogger
    {
        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null)
        {
            // The customer is ignored here; nopCommerce's logger also records the customer, IP
            // address and page URL with the entry.
            logs.Insert(new Log { ShortMessage = message, FullMessage = exception?.ToString(), CreatedOnUtc = DateTime.UtcNow });
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Messages
{
    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
    }

    /// <summary>The notifications of the current request, which the store's layout shows</summary>
    public class NotificationService : INotificationService
    {
        /// <summary>
        /// Held only in this object; nopCommerce keeps notifications in TempData, so they survive a
        /// redirect and show on the next page.
        /// </summary>
        public List<(string Type, string Message, bool Encode)> Notifications { get; } = new();

        public void SuccessNotification(string message, bool encode = true) => Notifications.Add(("success", message, encode));

        public void ErrorNotification(string message, bool encode = true) => Notifications.Add(("error", message, encode));
    }
}

namespace Nop.Services.Security
{
    public class PermissionRecord
    {
        public string SystemName { get; set; }
    }

    public static class StandardPermissionProvider
    {
        public static readonly PermissionRecord ManagePaymentMethods = new() { SystemName = "ManagePaymentMethods" };
    }

    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(PermissionRecord permission);
    }

    /// <summary>Sign-in and roles are not rebuilt: the stand-in store's one customer is its administrator</summary>
    public class PermissionService : IPermissionService
    {
        public Task<bool> AuthorizeAsync(PermissionRecord permission) => Task.FromResult(true);
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<Store> GetStoreByIdAsync(int storeId);
    }

    public class StoreService(IRepository<Store> stores) : IStoreService
    {
        public Task<Store> GetStoreByIdAsync(int storeId) => Task.FromResult(stores.Table.FirstOrDefault(s => s.Id == storeId));
    }
}
