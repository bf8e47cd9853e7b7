// Stand-in for nopCommerce's Nop.Services.Orders: orders and notes, the cart, its totals with the payment fee, and order placement.
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Payments;

namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Task<Order> GetOrderByGuidAsync(Guid orderGuid);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
        Task InsertOrderNoteAsync(OrderNote orderNote);
        Task UpdateOrderAsync(Order order);
    }

    public class OrderService(IRepository<Order> orders, IRepository<OrderItem> orderItems, IRepository<OrderNote> orderNotes) : IOrderService
    {
        public Task<Order> GetOrderByGuidAsync(Guid orderGuid) => Task.FromResult(orders.Table.FirstOrDefault(o => o.OrderGuid == orderGuid));

        public Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) => Task.FromResult<IList<OrderItem>>(orderItems.Table.Where(i => i.OrderId == orderId).ToList());

        public Task InsertOrderNoteAsync(OrderNote orderNote)
        {
            orderNotes.Insert(orderNote);
            return Task.CompletedTask;
        }

        /// <summary>Orders are kept by reference: the change is already stored</summary>
        public Task UpdateOrderAsync(Order order) => Task.CompletedTask;
    }

    public interface IShoppingCartService
    {
        Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0);
    }

    public class ShoppingCartService(IRepository<ShoppingCartItem> cartItems) : IShoppingCartService
    {
        public Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0) =>
            Task.FromResult<IList<ShoppingCartItem>>(cartItems.Table
                .Where(i => i.CustomerId == customer.Id && (shoppingCartType == null || i.ShoppingCartType == shoppingCartType) && (storeId == 0 || i.StoreId == storeId))
                .ToList());
    }

    public interface IOrderTotalCalculationService
    {
        Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage);

        Task<(decimal? shoppingCartTotal, decimal discountAmount, List<string> appliedDiscounts, List<string> appliedGiftCards, int redeemedRewardPoints, decimal redeemedRewardPointsAmount)>
            GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true);
    }

    /// <summary>Totals without tax, shipping, discounts or reward points: the items, plus the fee of the customer's selected payment method</summary>
    public class OrderTotalCalculationService(IProductService productService, ICustomerService customerService,
        IGenericAttributeService genericAttributeService, IPaymentPluginManager paymentPluginManager) : IOrderTotalCalculationService
    {
        private async Task<decimal> GetSubTotalAsync(IList<ShoppingCartItem> cart)
        {
            var subTotal = 0m;
            foreach (var item in cart)
                subTotal += (await productService.GetProductByIdAsync(item.ProductId)).Price * item.Quantity;
            return subTotal;
        }

        public async Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage) =>
            usePercentage ? Math.Round(await GetSubTotalAsync(cart) * fee / 100, 2) : fee;

        public async Task<(decimal? shoppingCartTotal, decimal discountAmount, List<string> appliedDiscounts, List<string> appliedGiftCards, int redeemedRewardPoints, decimal redeemedRewardPointsAmount)>
            GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true)
        {
            if (!cart.Any())
                return (null, 0, new(), new(), 0, 0);

            var total = await GetSubTotalAsync(cart);
            if (usePaymentMethodAdditionalFee)
            {
                var item = cart.First();
                var customer = await customerService.GetCustomerByIdAsync(item.CustomerId);
                var systemName = await genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, item.StoreId);
                var paymentMethod = systemName == null ? null : await paymentPluginManager.LoadPluginBySystemNameAsync(systemName);
                if (paymentMethod != null)
                    total += await paymentMethod.GetAdditionalHandlingFeeAsync(cart);
            }

            return (Math.Round(total, 2), 0, new(), new(), 0, 0);
        }
    }

    public class PlaceOrderResult : PaymentResult
    {
        public Order PlacedOrder { get; set; }
    }

    public interface IOrderProcessingService
    {
        Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest);
        bool CanMarkOrderAsPaid(Order order);
        Task MarkOrderAsPaidAsync(Order order);
        Task MarkAsAuthorizedAsync(Order order);
    }

    public class OrderProcessingService(IRepository<Order> orders, IRepository<OrderItem> orderItems, IRepository<ShoppingCartItem> cartItems,
        IOrderService orderService, ICustomerService customerService, IShoppingCartService shoppingCartService, ICurrencyService currencyService,
        IOrderTotalCalculationService orderTotalCalculationService, IPaymentPluginManager paymentPluginManager, CurrencySettings currencySettings) : IOrderProcessingService
    {
        private Task AddOrderNoteAsync(Order order, string note) =>
            orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = note, CreatedOnUtc = DateTime.UtcNow });

        /// <summary>Places an order of the customer's cart: the payment method processes the payment, the cart is emptied</summary>
        public async Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest)
        {
            // Places the order without nopCommerce's cart warnings, address and minimum-total
            // checks, order status or events. The total is calculated only after the payment
            // method has processed the payment.
            var result = new PlaceOrderResult();
            var customer = await customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId);
            var cart = await shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, processPaymentRequest.StoreId);
            var paymentMethod = await paymentPluginManager.LoadPluginBySystemNameAsync(processPaymentRequest.PaymentMethodSystemName);
            if (!cart.Any())
                result.AddError("Cart is empty");
            else if (paymentMethod == null || !paymentPluginManager.IsPluginActive(paymentMethod))
                result.AddError("Payment method couldn't be loaded");
            else
            {
                var processPaymentResult = await paymentMethod.ProcessPaymentAsync(processPaymentRequest);
                foreach (var error in processPaymentResult.Errors)
                    result.AddError(error);
                if (!result.Success)
                    return result;

                var (orderTotal, _, _, _, _, _) = await orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
                var currency = await currencyService.GetCurrencyByIdAsync(customer.CurrencyId ?? currencySettings.PrimaryStoreCurrencyId);
                var order = new Order
                {
                    OrderGuid = processPaymentRequest.OrderGuid == Guid.Empty ? Guid.NewGuid() : processPaymentRequest.OrderGuid,
                    StoreId = processPaymentRequest.StoreId,
                    CustomerId = customer.Id,
                    BillingAddressId = customer.BillingAddressId ?? 0,
                    ShippingAddressId = customer.ShippingAddressId,
                    OrderTotal = orderTotal.Value,
                    CustomerCurrencyCode = currency.CurrencyCode,
                    CurrencyRate = currency.Rate,
                    PaymentMethodSystemName = processPaymentRequest.PaymentMethodSystemName,
                    PaymentStatus = processPaymentResult.NewPaymentStatus
                };
                orders.Insert(order);
                foreach (var item in cart)
                    orderItems.Insert(new OrderItem { OrderId = order.Id, ProductId = item.ProductId, Quantity = item.Quantity });
                cartItems.Delete(item => cart.Any(c => c.Id == item.Id));
                await AddOrderNoteAsync(order, "Order placed");
                result.PlacedOrder = order;
            }

            return result;
        }

        /// <summary>
        /// Only the payment status is checked. A cancelled order is not excluded here, unlike
        /// nopCommerce, which has no order status to check in this stub.
        /// </summary>
        public bool CanMarkOrderAsPaid(Order order) =>
            order.PaymentStatus is not (PaymentStatus.Paid or PaymentStatus.Refunded or PaymentStatus.Voided);

        /// <summary>
        /// Marks the order as paid without checking CanMarkOrderAsPaid, unlike nopCommerce, which
        /// throws a NopException when the order cannot be marked as paid. Nothing is written back
        /// and no order status is updated.
        /// </summary>
        public async Task MarkOrderAsPaidAsync(Order order)
        {
            order.PaymentStatus = PaymentStatus.Paid;
            order.PaidDateUtc = DateTime.UtcNow;
            await AddOrderNoteAsync(order, "Order has been marked as paid");
        }

        public async Task MarkAsAuthorizedAsync(Order order)
        {
            order.PaymentStatus = PaymentStatus.Authorized;
            await AddOrderNoteAsync(order, "Order has been marked as authorized");
        }
    }
}
