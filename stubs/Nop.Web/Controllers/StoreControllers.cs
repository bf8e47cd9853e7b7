// The stand-in store's own pages, doing nopCommerce's part: the cart, the checkout, and the admin's plugin and order pages.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace Nop.Web.Controllers
{
    public class HomeController(IWorkContext workContext, IStoreContext storeContext, IRepository<ShoppingCartItem> cartItems) : Controller
    {
        public IActionResult Index() => View();

        [HttpPost]
        public async Task<IActionResult> AddToCart(int productId)
        {
            var customer = await workContext.GetCurrentCustomerAsync();
            var store = await storeContext.GetCurrentStoreAsync();
            cartItems.Insert(new ShoppingCartItem { CustomerId = customer.Id, StoreId = store.Id, ProductId = productId, Quantity = 1, ShoppingCartType = ShoppingCartType.ShoppingCart });
            return Redirect("/");
        }

        [HttpPost]
        public async Task<IActionResult> SetCurrency(int currencyId)
        {
            (await workContext.GetCurrentCustomerAsync()).CurrencyId = currencyId;
            return Redirect("/");
        }
    }

    public class CheckoutController(IWorkContext workContext, IStoreContext storeContext, IShoppingCartService shoppingCartService,
        IGenericAttributeService genericAttributeService, IPaymentPluginManager paymentPluginManager, IOrderProcessingService orderProcessingService,
        IPaymentMethod paymentMethod, IRepository<Order> orders) : Controller
    {
        /// <summary>The payment method step, then the payment info step unless the method skips it</summary>
        public async Task<IActionResult> Index()
        {
            var customer = await workContext.GetCurrentCustomerAsync();
            var store = await storeContext.GetCurrentStoreAsync();
            ViewBag.Cart = await shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
            if (ViewBag.Cart.Count == 0)
                return Redirect("/");
            // This stub offers only the one registered payment method; nopCommerce's checkout
            // lists each active method for the customer to choose.
            if (!paymentMethod.PluginDescriptor.Installed || !paymentPluginManager.IsPluginActive(paymentMethod))
                return Content("No payment method is available.");

            await genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, paymentMethod.PluginDescriptor.SystemName, store.Id);
            return View(paymentMethod);
        }

        /// <summary>Places the order, then lets the payment method take the customer to pay</summary>
        [HttpPost]
        public async Task<IActionResult> Confirm()
        {
            var placeOrderResult = await orderProcessingService.PlaceOrderAsync(new ProcessPaymentRequest
            {
                StoreId = (await storeContext.GetCurrentStoreAsync()).Id,
                CustomerId = (await workContext.GetCurrentCustomerAsync()).Id,
                PaymentMethodSystemName = paymentMethod.PluginDescriptor.SystemName
            });
            if (!placeOrderResult.Success)
                return Content(string.Join(Environment.NewLine, placeOrderResult.Errors));

            await paymentMethod.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = placeOrderResult.PlacedOrder });
            // Only a 302 status counts as a redirect here; nopCommerce's web helper treats both
            // 301 and 302 as redirects, and it also stops when a POST is being done.
            if (Response.StatusCode == StatusCodes.Status302Found)
                return new EmptyResult();

            return RedirectToRoute("CheckoutCompleted", new { orderId = placeOrderResult.PlacedOrder.Id });
        }

        public IActionResult Completed(int orderId) => View(orders.Table.First(order => order.Id == orderId));
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area("Admin")]
    public class PluginController(IPaymentMethod paymentMethod) : Controller
    {
        public IActionResult Index() => View(paymentMethod);

        [HttpPost]
        public async Task<IActionResult> Install()
        {
            await paymentMethod.InstallAsync();
            paymentMethod.PluginDescriptor.Installed = true;
            return RedirectToAction("Index");
        }

        [HttpPost]
        public async Task<IActionResult> Uninstall()
        {
            await paymentMethod.UninstallAsync();
            paymentMethod.PluginDescriptor.Installed = false;
            return RedirectToAction("Index");
        }
    }

    /// <summary>Capture, refund and void, applied to the order as nopCommerce's order processing does</summary>
    [Area("Admin")]
    public class OrderController(IPaymentMethod paymentMethod, IOrderService orderService, IRepository<Order> orders) : Controller
    {
        private async Task<IActionResult> ApplyAsync(Order order, PaymentResult result, string done)
        {
            if (result.Success)
                order.PaymentStatus = result.NewPaymentStatus;
            var note = result.Success ? done : $"Unable to {done.ToLowerInvariant()}: {string.Join("; ", result.Errors)}";
            await orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = note, CreatedOnUtc = DateTime.UtcNow });
            return RedirectToAction("Edit", new { id = order.Id });
        }

        public IActionResult Edit(int id) => View(orders.Table.First(order => order.Id == id));

        [HttpPost]
        public async Task<IActionResult> Capture(int id)
        {
            var order = orders.Table.First(o => o.Id == id);
            // Called without checks; nopCommerce's order processing first requires the method to
            // support capture and the order to be authorized.
            var result = await paymentMethod.CaptureAsync(new CapturePaymentRequest { Order = order });
            if (result.Success)
            {
                order.CaptureTransactionId = result.CaptureTransactionId;
                order.CaptureTransactionResult = result.CaptureTransactionResult;
                order.PaidDateUtc = DateTime.UtcNow;
            }
            return await ApplyAsync(order, result, "Capture the order");
        }

        [HttpPost]
        public async Task<IActionResult> Refund(int id, decimal amount)
        {
            var order = orders.Table.First(o => o.Id == id);
            // Here a refund is partial when the amount is below the order total; nopCommerce has
            // separate full and partial refunds, and the full one always refunds the order total.
            var result = await paymentMethod.RefundAsync(new RefundPaymentRequest { Order = order, AmountToRefund = amount, IsPartialRefund = amount < order.OrderTotal });
            if (result.Success)
                order.RefundedAmount += amount;
            return await ApplyAsync(order, result, $"Refund {amount:0.00}");
        }

        [HttpPost]
        public async Task<IActionResult> Void(int id)
        {
            var order = orders.Table.First(o => o.Id == id);
            return await ApplyAsync(order, await paymentMethod.VoidAsync(new VoidPaymentRequest { Order = order }), "Void the order");
        }
    }
}
