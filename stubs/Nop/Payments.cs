// Stand-in for nopCommerce's Nop.Services.Payments and Nop.Services.Plugins: the payment method contract, its requests
// and results, and the payment plugin manager.
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Plugins;

namespace Nop.Services.Plugins
{
    /// <summary>What plugin.json says of a plugin, and whether the store installed it</summary>
    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
        public string Group { get; set; }
        public string FileName { get; set; }
        public bool Installed { get; set; }
    }

    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }
        string GetConfigurationPageUrl();
        Task InstallAsync();
        Task UninstallAsync();
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual PluginDescriptor PluginDescriptor { get; set; }

        public virtual string GetConfigurationPageUrl() => null;

        public virtual Task InstallAsync() => Task.CompletedTask;

        public virtual Task UninstallAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Payments
{
    public enum PaymentMethodType { Unknown = 0, Standard = 10, Redirection = 15, Button = 20 }

    public enum RecurringPaymentType { NotSupported = 0, Manual = 10, Automatic = 20 }

    /// <summary>
    /// Carries only these four fields; nopCommerce's request also carries the order total, card
    /// details and custom values.
    /// </summary>
    public class ProcessPaymentRequest
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public Guid OrderGuid { get; set; }
        public string PaymentMethodSystemName { get; set; }
    }

    public class PostProcessPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CapturePaymentRequest
    {
        public Order Order { get; set; }
    }

    public class RefundPaymentRequest
    {
        public Order Order { get; set; }
        public decimal AmountToRefund { get; set; }
        public bool IsPartialRefund { get; set; }
    }

    public class VoidPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CancelRecurringPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class PaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();

        public bool Success => !Errors.Any();

        public void AddError(string error) => Errors.Add(error);

        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class ProcessPaymentResult : PaymentResult
    {
    }

    public class CapturePaymentResult : PaymentResult
    {
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
    }

    public class RefundPaymentResult : PaymentResult
    {
    }

    public class VoidPaymentResult : PaymentResult
    {
    }

    public class CancelRecurringPaymentResult : PaymentResult
    {
    }

    public interface IPaymentMethod : IPlugin
    {
        Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest);
        Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart);
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart);
        Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);
        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);
        Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);
        Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest);
        Task<bool> CanRePostProcessPaymentAsync(Order order);
        Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form);
        Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form);
        Type GetPublicViewComponent();
        Task<string> GetPaymentMethodDescriptionAsync();
        bool SupportCapture { get; }
        bool SupportPartiallyRefund { get; }
        bool SupportRefund { get; }
        bool SupportVoid { get; }
        RecurringPaymentType RecurringPaymentType { get; }
        PaymentMethodType PaymentMethodType { get; }
        bool SkipPaymentInfo { get; }
    }

    public interface IPaymentPluginManager
    {
        Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0);
        bool IsPluginActive(IPaymentMethod paymentMethod);
    }

    /// <summary>Loads the installed payment methods that the store registered; resolves them lazily, as they depend on the order services</summary>
    public class PaymentPluginManager(IServiceProvider serviceProvider) : IPaymentPluginManager
    {
        /// <summary>
        /// Ignores customer and storeId; nopCommerce's manager also filters plugins by the
        /// customer's roles and the store's mappings.
        /// </summary>
        public Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0) =>
            Task.FromResult(serviceProvider.GetServices<IPaymentMethod>().FirstOrDefault(p => p.PluginDescriptor.Installed && p.PluginDescriptor.SystemName == systemName));

        /// <summary>
        /// Compares system names case-sensitively and throws on a null method; nopCommerce ignores
        /// case and treats a method without a system name as inactive.
        /// </summary>
        public bool IsPluginActive(IPaymentMethod paymentMethod) =>
            serviceProvider.GetRequiredService<PaymentSettings>().ActivePaymentMethodSystemNames.Contains(paymentMethod.PluginDescriptor.SystemName);
    }
}
