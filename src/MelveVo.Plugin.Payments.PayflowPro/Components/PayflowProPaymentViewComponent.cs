/*
 * Renders the payment info step. When orders are created after payment, it prices the current
 * customer's cart, asks the Payflow Pro gateway for a secure token, and gives the view a hosted
 * checkout link built from that token. The order GUID made here goes out in the request field
 * named by PayflowProDefaults.OrderGuidFieldName and in the cancel URL, so the return and cancel
 * handlers can match the gateway's answer to the order still to be placed. In before-payment mode,
 * or when the gateway reports an error, no checkout URL is set, and any error reaches the view as
 * a warning.
 */
using System.Collections.Specialized;
using System.Globalization;
using MelveVo.Plugin.Payments.PayflowPro.Domain;
using MelveVo.Plugin.Payments.PayflowPro.Helpers;
using MelveVo.Plugin.Payments.PayflowPro.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Directory;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.PayflowPro.Components;

/// <summary>
/// Represents the payment info step: when the order is created after payment, the customer pays here on the hosted checkout
/// </summary>
public class PayflowProPaymentViewComponent : ViewComponent
{
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly ICurrencyService _currencyService;
    private readonly IStoreContext _storeContext;
    private readonly IWorkContext _workContext;
    private readonly CurrencySettings _currencySettings;
    private readonly PayflowProSettings _payflowProSettings;

    public PayflowProPaymentViewComponent(IShoppingCartService shoppingCartService,
        IOrderTotalCalculationService orderTotalCalculationService,
        ICurrencyService currencyService,
        IStoreContext storeContext,
        IWorkContext workContext,
        CurrencySettings currencySettings,
        PayflowProSettings payflowProSettings)
    {
        _shoppingCartService = shoppingCartService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _currencyService = currencyService;
        _storeContext = storeContext;
        _workContext = workContext;
        _currencySettings = currencySettings;
        _payflowProSettings = payflowProSettings;
    }

    public async Task<IViewComponentResult> InvokeAsync()
    {
        // The same model is returned on every path. Its Warnings list stays empty unless the token
        // call fails.
        var model = new ErrorMessageModel();

        // In before-payment mode nothing is priced or sent, and the view gets an empty model with
        // no ViewBag.CheckoutUrl.
        if (_payflowProSettings.CreateOrderMode == CreateOrderMode.AfterPayment)
        {
            // Only items of type ShoppingCart for the current store are priced; wishlist items are
            // left out.
            var cart = await _shoppingCartService.GetShoppingCartAsync(await _workContext.GetCurrentCustomerAsync(), ShoppingCartType.ShoppingCart, (await _storeContext.GetCurrentStoreAsync()).Id);
            var (shoppingCartTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
            var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            // A null total becomes 0, so a cart with no total is still sent to the gateway, as AMT
            // 0.00.
            var orderAmount = shoppingCartTotal.GetValueOrDefault();

            // Without multi-currency support, the primary store currency's code and the
            // unconverted amount are sent. With it, both switch to the customer's working
            // currency.
            if (_payflowProSettings.SupportMultiCurrency)
            {
                currency = await _workContext.GetWorkingCurrencyAsync();
                orderAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(orderAmount, currency);
            }

            //the order is placed with this GUID when the customer comes back from the hosted checkout
            var orderGuid = Guid.NewGuid();
            // The URLs are absolute and use the current request's scheme, because the gateway
            // sends the browser to them. Only the cancel URL carries the order GUID.
            var returnUrl = Url.RouteUrl(PayflowProDefaults.ReturnUrlRoute, null, Request.Scheme);
            var cancelUrl = Url.RouteUrl(PayflowProDefaults.CancelUrlRoute, new { guid = orderGuid }, Request.Scheme);

            // TRXTYPE is "S" only for AuthorizeAndCapture; Authorize mode sends "A". AMT always
            // has two decimals and a dot, for example 12.5 gives "12.50" on any server culture.
            // ERRORURL reuses the cancel URL, so a gateway error also lands on the cancel route.
            // SECURETOKENID is a fresh GUID each time the step renders.
            var requestArray = new NameValueCollection
            {
                { "TRXTYPE", _payflowProSettings.TransactMode == TransactMode.AuthorizeAndCapture ? "S" : "A" },
                { "AMT", orderAmount.ToString("0.00", CultureInfo.InvariantCulture) },
                { "CURRENCY", currency.CurrencyCode },
                { "TENDER", "C" },
                { "SECURETOKENID", Guid.NewGuid().ToString() },
                { PayflowProDefaults.OrderGuidFieldName, orderGuid.ToString() },
                { "RETURNURL", returnUrl },
                { "CANCELURL", cancelUrl },
                { "ERRORURL", cancelUrl }
            };

            var secureTokenResponce = await PayflowProHelper.PayflowProCallAsync("C", requestArray, _payflowProSettings);

            // Success is judged only by an empty or whitespace Error. The token and token ID are
            // then read from the response.
            if (string.IsNullOrWhiteSpace(secureTokenResponce.Error))
            {
                // QueryHelpers.AddQueryString URL-encodes each value. MODE is TEST or LIVE
                // depending on UseSandbox.
                ViewBag.CheckoutUrl = QueryHelpers.AddQueryString(PayflowProDefaults.PayFlowLink, new Dictionary<string, string>
                {
                    { "SECURETOKEN", secureTokenResponce.SECURETOKEN },
                    { "SECURETOKENID", secureTokenResponce.SECURETOKENID },
                    { "MODE", _payflowProSettings.UseSandbox ? "TEST" : "LIVE" }
                });
            }
            else
                model.Warnings.Add(secureTokenResponce.Error);
        }

        return View("~/Plugins/MelveVo.Payments.PayflowPro/Views/PaymentInfo.cshtml", model);
    }
}
