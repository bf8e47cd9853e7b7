// Stand-in for nopCommerce's Nop.Core and Nop.Data: web helper, store and work context, engine context and an in-memory repository.
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Directory;

namespace Nop.Core
{
    public class NopException : Exception
    {
        public NopException(string message) : base(message)
        {
        }
    }

    public interface IWebHelper
    {
        string GetCurrentRequestProtocol();
        string GetCurrentIpAddress();
        string GetStoreLocation();
        T QueryString<T>(string name);
    }

    public class WebHelper(IHttpContextAccessor httpContextAccessor) : IWebHelper
    {
        private HttpRequest Request => httpContextAccessor.HttpContext.Request;

        public string GetCurrentRequestProtocol() => Request.Scheme;

        public string GetCurrentIpAddress() => httpContextAccessor.HttpContext.Connection.RemoteIpAddress?.ToString();

        public string GetStoreLocation() => $"{Request.Scheme}://{Request.Host}{Request.PathBase}/";

        public T QueryString<T>(string name)
        {
            var value = Request.Query[name].ToString();
            return string.IsNullOrEmpty(value) ? default : (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
        }
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    /// <summary>The first store is the current one; the admin chooses the store scope with the query value storeScope</summary>
    public class StoreContext(IHttpContextAccessor httpContextAccessor, IRepository<Store> stores) : IStoreContext
    {
        /// <summary>
        /// Always the first stored store, unlike nopCommerce, which picks the store whose host
        /// matches the request.
        /// </summary>
        public Task<Store> GetCurrentStoreAsync() => Task.FromResult(stores.Table.First());

        public Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            int.TryParse(httpContextAccessor.HttpContext?.Request.Query["storeScope"], out var storeId);
            return Task.FromResult(stores.Table.Any(store => store.Id == storeId) ? storeId : 0);
        }
    }

    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();

        Task<Currency> GetWorkingCurrencyAsync();
    }

    /// <summary>Sign-in is not rebuilt: the store's first customer is the current one</summary>
    public class WorkContext(IRepository<Customer> customers, ICurrencyService currencyService, CurrencySettings currencySettings) : IWorkContext
    {
        /// <summary>
        /// Always the first stored customer, unlike nopCommerce, which uses the signed-in customer
        /// or a guest tied to a cookie.
        /// </summary>
        public Task<Customer> GetCurrentCustomerAsync() => Task.FromResult(customers.Table.First());

        public async Task<Currency> GetWorkingCurrencyAsync() =>
            await currencyService.GetCurrencyByIdAsync((await GetCurrentCustomerAsync()).CurrencyId ?? currencySettings.PrimaryStoreCurrencyId);
    }
}

namespace Nop.Core.Configuration
{
    public interface ISettings
    {
    }
}

namespace Nop.Core.Infrastructure
{
    public class NopEngine(IServiceProvider serviceProvider)
    {
        /// <summary>Resolves a service from the current request's services, else from the root ones</summary>
        public T Resolve<T>() where T : class
        {
            var services = serviceProvider.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices ?? serviceProvider;
            return services.GetRequiredService<T>();
        }
    }

    public static class EngineContext
    {
        public static NopEngine Current { get; set; }
    }
}

namespace Nop.Data
{
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IList<TEntity> Table { get; }
        void Insert(TEntity entity);
        void Delete(Func<TEntity, bool> predicate);
    }

    /// <summary>An in-memory table; entities are kept by reference, so an update needs no call</summary>
    public class Repository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private readonly List<TEntity> _entities = new();
        private int _lastId;

        /// <summary>
        /// Returns a copied list made under the lock, unlike nopCommerce's database query. Adding
        /// to or removing from it changes nothing stored, though the entities themselves are
        /// shared.
        /// </summary>
        public IList<TEntity> Table
        {
            get { lock (_entities) return _entities.ToList(); }
        }

        public void Insert(TEntity entity)
        {
            lock (_entities)
            {
                entity.Id = ++_lastId;
                _entities.Add(entity);
            }
        }

        public void Delete(Func<TEntity, bool> predicate)
        {
            lock (_entities) _entities.RemoveAll(e => predicate(e));
        }
    }
}
