/*
 * Implements a nopCommerce payment method that sends the shopper to a Payflow Pro hosted checkout
 * page and later runs follow-up transactions against the gateway. At checkout, ProcessPaymentAsync
 * only marks the payment pending. PostProcessPaymentAsync then asks the gateway for a secure token
 * through PayflowProHelper.PayflowProCallAsync, saves the response on the order and redirects
 * either to the hosted page or to an error page. CaptureAsync, RefundAsync and VoidAsync each
 * build a request that points at a transaction id already stored on the order, using the settings
 * of that order's store. The CreateOrderMode setting controls whether post-processing runs at all,
 * and also sets PaymentMethodType, SkipPaymentInfo and CanRePostProcessPaymentAsync.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using ZENDATRALogger;
using MelveVo.Plugin.Payments.PayflowPro.Components;
using MelveVo.Plugin.Payments.PayflowPro.Domain;
using MelveVo.Plugin.Payments.PayflowPro.Extentions;
using MelveVo.Plugin.Payments.PayflowPro.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.WebUtilities;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Payments.PayflowPro;

/// <summary>
/// Each gateway call passes a NameValueCollection of gateway field names to
/// PayflowProHelper.PayflowProCallAsync and gets back a response object with Error and parsed
/// values. The instance-wide _PayflowProSettings is used on the checkout path, while the admin
/// operations reload settings for the order's store.
/// </summary>
public class PayflowProProcessor : BasePlugin, IPaymentMethod
{
    #region Fields
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IActionContextAccessor _actionContextAccessor;
    private readonly ICustomerService _customerService;
    private readonly ICountryService _countryService;
    private readonly IStateProvinceService _stateProvinceService;
    private readonly IAddressService _addressService;
    private readonly IOrderService _orderService;
    private readonly IProductService _productService;
    private readonly ILocalizationService _localizationService;
    private readonly ISettingService _settingService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly ICurrencyService _currencyService;
    private readonly IWebHelper _webHelper;
    private readonly IUrlHelperFactory _urlHelperFactory;
    private readonly IStoreContext _storeContext;
    private readonly PaymentSettings _paymentSettings;
    private readonly TaxSettings _taxSettings;
    private readonly Nop.Core.Domain.Directory.CurrencySettings _currencySettings;
    /// <summary>
    /// These are the settings injected at construction; CaptureAsync, RefundAsync, VoidAsync and
    /// CanRePostProcessPaymentAsync load per-store settings instead of reading this field.
    /// </summary>
    private readonly PayflowProSettings _PayflowProSettings;
    /// <summary>
    /// Read once in the constructor, so a change to showDebugInfo only takes effect for instances
    /// created after it.
    /// </summary>
    private readonly bool _IsDebug;
    /// <summary>
    /// Created in the constructor with the debug flag and used only through Log.
    /// </summary>
    private ZENDATRALogger.ZENDATRALogger _logger;
    #endregion
    #region Ctor
    /// <summary>
    ///  Initializes a new instance of the <see cref="PayflowProProcessor"/> class.
    /// </summary>
    /// <param name="httpContextAccessor">The HTTP context accessor.</param>
    /// <param name="actionContextAccessor">The action context accessor.</param>
    /// <param name="customerService">The customer service.</param>
    /// <param name="countryService">The country service.</param>
    /// <param name="stateProvinceService">The state province service.</param>
    /// <param name="addressService">The address service.</param>
    /// <param name="orderService">The order service.</param>
    /// <param name="productService">The product service.</param>
    /// <param name="localizationService">The localization service.</param>
    /// <param name="settingService">The setting service.</param>
    /// <param name="orderTotalCalculationService">The order total calculation service.</param>
    /// <param name="currencyService">The currency service.</param>
    /// <param name="webHelper">The web helper.</param>
    /// <param name="urlHelperFactory">The URL helper factory.</param>
    /// <param name="storeContext">The store context.</param>
    /// <param name="paymentSettings">The payment settings.</param>
    /// <param name="taxSettings">The tax settings.</param>
    /// <param name="currencySettings">The currency settings.</param>
    /// <param name="payflowProSettings">The Payflow pro settings.</param>
    public PayflowProProcessor(
        IHttpContextAccessor httpContextAccessor,
        IActionContextAccessor actionContextAccessor,
        ICustomerService customerService,
        ICountryService countryService,
        IStateProvinceService stateProvinceService,
        IAddressService addressService,
        IOrderService orderService,
        IProductService productService,
        ILocalizationService localizationService,
        ISettingService settingService,
        IOrderTotalCalculationService orderTotalCalculationService,
        ICurrencyService currencyService,
        IWebHelper webHelper,
        IUrlHelperFactory urlHelperFactory,
        IStoreContext storeContext,
        PaymentSettings paymentSettings,
        TaxSettings taxSettings,
        Nop.Core.Domain.Directory.CurrencySettings currencySettings,
        PayflowProSettings payflowProSettings)
    {
        _httpContextAccessor = httpContextAccessor;
        _actionContextAccessor = actionContextAccessor;
        _customerService = customerService;
        _countryService = countryService;
        _stateProvinceService = stateProvinceService;
        _addressService = addressService;
        _orderService = orderService;
        _productService = productService;
        _localizationService = localizationService;
        _settingService = settingService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _currencyService = currencyService;
        _webHelper = webHelper;
        _urlHelperFactory = urlHelperFactory;
        _storeContext = storeContext;
        _paymentSettings = paymentSettings;
        _taxSettings = taxSettings;
        _currencySettings = currencySettings;
        _PayflowProSettings = payflowProSettings;

        // The debug flag is captured before the logger is built so that both see the same value.
        _IsDebug = _PayflowProSettings.showDebugInfo;
        _logger = new ZENDATRALogger.ZENDATRALogger(_IsDebug);
        
    }

    #endregion

    #region Methods

    /// <summary>
    /// Processes the payment asynchronous.
    /// </summary>
    /// <param name="processPaymentRequest">The process payment request.</param>
    /// <returns></returns>
    public Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
    {
        // No gateway call happens here; the order stays Pending until the shopper completes the
        // hosted checkout reached through PostProcessPaymentAsync.
        return Task.FromResult(new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Pending });
    }

    /// <summary>
    /// Posts the process payment asynchronous.
    /// </summary>
    /// <param name="postProcessPaymentRequest">The post process payment request.</param>
    /// <returns></returns>
    public async Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
    {
        // In AfterPayment mode this method returns at once, so no secure token is requested and no
        // redirect is issued from here.
        if (_PayflowProSettings.CreateOrderMode == CreateOrderMode.AfterPayment) return;

        var order = postProcessPaymentRequest.Order;

        var urlHelper = this.GetUrlHelper();

        // The return route gets no route values, while the cancel route carries order.Id under the
        // key "guid"; both use the scheme of the current request so they match how the shopper
        // arrived.
        var returnUrl = urlHelper.RouteUrl(PayflowProDefaults.ReturnUrlRoute, null, _webHelper.GetCurrentRequestProtocol());
        var cancelUrl = urlHelper.RouteUrl(PayflowProDefaults.CancelUrlRoute, new { guid = order.Id }, _webHelper.GetCurrentRequestProtocol());
        // Errors on the hosted page are sent back to the same route as a cancel.
        var erroUrl = cancelUrl;

        // OrderTotal is kept in the primary store currency, so that currency is the default; only
        // with SupportMultiCurrency are both the currency code and the amount switched to the
        // customer's currency.
        var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        var orderAmount = order.OrderTotal;

        if (_PayflowProSettings.SupportMultiCurrency)
        {
            currency = await _currencyService.GetCurrencyByCodeAsync(order.CustomerCurrencyCode);
            orderAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(orderAmount, currency);
        }

        // request parameters
        var requestArray = new NameValueCollection
                {
                    { "TRXTYPE", _PayflowProSettings.TransactMode == TransactMode.AuthorizeAndCapture ? "S" : "A" },
                    { "AMT", orderAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) },
                    { "CURRENCY", currency.CurrencyCode },
                    { "TENDER", "C" },
                    { "SECURETOKENID", Guid.NewGuid().ToString() },
                    { PayflowProDefaults.OrderGuidFieldName, order.OrderGuid.ToString() },
                    { "RETURNURL", returnUrl },
                    { "CANCELURL", cancelUrl },
                    { "ERRORURL", erroUrl }
                };

        // CLIENTIP is sent only when the current request yields a non-empty address.
        var ipAddress = _webHelper.GetCurrentIpAddress();
        if (!string.IsNullOrEmpty(ipAddress))
        {
            requestArray.Add("CLIENTIP", ipAddress);
        }

        var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
        // An order with no shipping address has a null ShippingAddressId, which GetValueOrDefault
        // turns into 0; the null check below then skips the shipping fields if no address comes
        // back.
        var shippingAddress = await _addressService.GetAddressByIdAsync(order.ShippingAddressId.GetValueOrDefault());

        // Billing fields are added only when the billing address resolves.
        if (billingAddress is not null)
        {
            var address = billingAddress;

            requestArray.Add("FIRSTNAME", address.FirstName);
            requestArray.Add("LASTNAME", address.LastName);
            // Address1 and Address2 are joined with a space and trimmed, so "1 Main St" with an
            // empty Address2 gives "1 Main St" and not a value with a trailing space.
            requestArray.Add("STREET", $"{address.Address1} {address.Address2}".Trim());
            requestArray.Add("CITY", address.City);

            // STATE is added only when a state or province can be resolved for the address.
            var state = await _stateProvinceService.GetStateProvinceByAddressAsync(address);
            if (state is not null)
                requestArray.Add("STATE", state?.Abbreviation);

            requestArray.Add("ZIP", address.ZipPostalCode);

            // The same two-letter country code fills both COUNTRY and BILLTOCOUNTRY; both are left
            // out when no country resolves.
            var country = await _countryService.GetCountryByAddressAsync(address);
            if (country is not null)
            {
                requestArray.Add("COUNTRY", country?.TwoLetterIsoCode);
                requestArray.Add("BILLTOCOUNTRY", country?.TwoLetterIsoCode);
            }

            // When the address has no email, the customer account's email is used; if that is also
            // missing, EMAILADDRESS is still added with a null value.
            var email = address.Email;
            if (string.IsNullOrWhiteSpace(email))
            {
                email = (await _customerService.GetCustomerByIdAsync(postProcessPaymentRequest.Order.CustomerId))?.Email;
            }
            requestArray.Add("EMAILADDRESS", email);

        }


        // Mirrors the billing block with SHIPTO-prefixed fields and the same email fallback to the
        // customer account.
        if (shippingAddress is not null)
        {
            var address = shippingAddress;

            requestArray.Add("SHIPTOFIRSTNAME", address.FirstName);
            requestArray.Add("SHIPTOLASTNAME", address.LastName);
            requestArray.Add("SHIPTOSTREET", $"{address.Address1} {address.Address2}".Trim());
            requestArray.Add("SHIPTOCITY", address.City);

            var state = await _stateProvinceService.GetStateProvinceByAddressAsync(address);
            if (state is not null)
                requestArray.Add("SHIPTOSTATE", state?.Abbreviation);

            requestArray.Add("SHIPTOZIP", address.ZipPostalCode);

            var country = await _countryService.GetCountryByAddressAsync(address);
            if (country is not null)
            {
                requestArray.Add("SHIPTOCOUNTRY", country?.TwoLetterIsoCode);
            }
                

            var email = address.Email;
            if (string.IsNullOrWhiteSpace(email))
            {
                email = (await _customerService.GetCustomerByIdAsync(postProcessPaymentRequest.Order.CustomerId))?.Email;
            }
            requestArray.Add("SHIPTOEMAIL", email);
        }

        // ORDERFORM=TRUE is added when any product in the order is marked recurring; otherwise the
        // field is left out.
        var productIds = (await _orderService.GetOrderItemsAsync(order.Id)).Select(o => o.ProductId).ToArray();
        if ((await _productService.GetProductsByIdsAsync(productIds)).Any(p => p.IsRecurring))
            requestArray.Add("ORDERFORM", "TRUE");

        var secureTokenResponce = await PayflowProHelper.PayflowProCallAsync("C", requestArray, _PayflowProSettings);

        // A reply with no error but a blank SECURETOKEN or SECURETOKENID is turned into an error
        // here, so the branch below sends the shopper to the error page instead of building a
        // hosted-page URL without a token.
        if (string.IsNullOrWhiteSpace(secureTokenResponce.Error))
        {
            if (string.IsNullOrWhiteSpace(secureTokenResponce.SECURETOKEN) || string.IsNullOrWhiteSpace(secureTokenResponce.SECURETOKENID))
            {
                secureTokenResponce.Error = "Secure token is empty.";
            }
        }

        // The raw response is logged only in debug mode, after the empty-token check so the log
        // shows the final Error value.
        if (_IsDebug) await Log(secureTokenResponce.ToString(""));

        // The response is saved on the order on both paths, success and error, before the redirect
        // target is chosen.
        await order.SavePayflowProResponceAsync(secureTokenResponce);


        var checkoutUrl = "";
        var param = new Dictionary<string, string>();

        // On error the message travels to the error page as the errorMessage query parameter;
        // QueryHelpers.AddQueryString URL-encodes it.
        if (!string.IsNullOrWhiteSpace(secureTokenResponce.Error))
        {
            param.Add("errorMessage", secureTokenResponce.Error);
            checkoutUrl = QueryHelpers.AddQueryString(PayflowProDefaults.ErrorPagePath, param);

            if (_IsDebug) await Log($"{order.Id} received the error. {secureTokenResponce.Error}");

        }
        else
        {

            // The hosted checkout URL carries the token pair from the response, and MODE is TEST
            // or LIVE depending on UseSandbox.
            param.Add("SECURETOKEN", secureTokenResponce.SECURETOKEN);
            param.Add("SECURETOKENID", secureTokenResponce.SECURETOKENID);
            param.Add("MODE", _PayflowProSettings.UseSandbox ? "TEST" : "LIVE");

            checkoutUrl = QueryHelpers.AddQueryString(PayflowProDefaults.PayFlowLink, param);

        }

        // This needs a live HttpContext; it only sets the redirect on the response and does not
        // end the method's caller.
        _httpContextAccessor.HttpContext.Response.Redirect(checkoutUrl);
    }

    /// <summary>
    /// Hides the payment method asynchronous.
    /// </summary>
    /// <param name="cart">The cart.</param>
    /// <returns></returns>
    public Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart)
    {
        // The method is never hidden, whatever the cart holds.
        return Task.FromResult(false);
    }

    /// <summary>
    /// Gets the additional handling fee asynchronous.
    /// </summary>
    /// <param name="cart">The cart.</param>
    /// <returns></returns>
    public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
    {
        // The fee is left to the core calculation service, which gets the fixed AdditionalFee and
        // the AdditionalFeePercentage flag from this plugin's settings.
        return await _orderTotalCalculationService.CalculatePaymentAdditionalFeeAsync(cart,
                _PayflowProSettings.AdditionalFee, _PayflowProSettings.AdditionalFeePercentage);
    }

    /// <summary>
    /// Captures the asynchronous.
    /// </summary>
    /// <param name="capturePaymentRequest">The capture payment request.</param>
    /// <returns></returns>
    public async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
    {
        var result = new CapturePaymentResult();
        var order = capturePaymentRequest.Order;

        // Settings come from the order's own store, so a multi-store setup uses that store's
        // gateway settings.
        var payflowproSetting = await _settingService.LoadSettingAsync<PayflowProSettings>(order.StoreId);
        // Capture always asks for the full order total, converted to the customer currency when
        // SupportMultiCurrency is on; partial capture is not built here.
        var amount = order.OrderTotal;

        if (payflowproSetting.SupportMultiCurrency)
        {
            var currency = await _currencyService.GetCurrencyByCodeAsync(capturePaymentRequest.Order.CustomerCurrencyCode);
            amount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(amount, currency);
        }

        // ORIGID points the request at the authorization stored on the order, so a capture needs
        // an order whose AuthorizationTransactionId is set.
        var requestArray = new NameValueCollection
                {
                    { "TENDER", "C" } ,
                    { "TRXTYPE", "D" } ,
                    { "AMT", amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) } ,
                    { "ORIGID", order.AuthorizationTransactionId } ,
                    { "VERBOSITY", "HIGH" } ,
                    {PayflowProDefaults.OrderGuidFieldName , order.OrderGuid.ToString() }
                    };

        var captureResponce = await PayflowProHelper.PayflowProCallAsync("D", requestArray, payflowproSetting);

        // The response is saved on the order before success or failure is decided.
        await order.SavePayflowProResponceAsync(captureResponce);


        // On error the result carries the message and no NewPaymentStatus is set by this method.
        if (!string.IsNullOrWhiteSpace(captureResponce.Error))
        {
            result.AddError(captureResponce.Error);
        }
        else
        {
            result.NewPaymentStatus = PaymentStatus.Paid;

            // On success the gateway's PNREF and RESULT values from the parsed response become the
            // capture transaction id and result.
            result.CaptureTransactionId = captureResponce.ResponseValueCollection["PNREF"];
            result.CaptureTransactionResult = captureResponce.ResponseValueCollection["RESULT"];
        }

        return result;
    }

    /// <summary>
    /// Refunds the asynchronous.
    /// </summary>
    /// <param name="refundPaymentRequest">The refund payment request.</param>
    /// <returns></returns>
    public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
    {
        var result = new RefundPaymentResult();

        var order = refundPaymentRequest.Order;

        var payflowproSetting = await _settingService.LoadSettingAsync<PayflowProSettings>(order.StoreId);
        // Only the requested refund amount is sent, converted to the customer currency when
        // multi-currency is on.
        var amount = refundPaymentRequest.AmountToRefund;

        if (payflowproSetting.SupportMultiCurrency)
        {
            var currency = await _currencyService.GetCurrencyByCodeAsync(refundPaymentRequest.Order.CustomerCurrencyCode);
            amount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(amount, currency);
        }

        // ORIGID is the capture transaction id, so the refund targets the captured transaction
        // rather than the authorization used by capture and void.
        var requestArray = new NameValueCollection
                {
                    { "TENDER", "C" } ,
                    { "TRXTYPE", "C" } ,
                    { "AMT", amount.ToString("0.00",System.Globalization.CultureInfo.InvariantCulture) } ,
                    { "ORIGID", order.CaptureTransactionId } ,
                    { "VERBOSITY", "HIGH" }
        };

        var refundResponce = await PayflowProHelper.PayflowProCallAsync("C", requestArray, payflowproSetting);

        await order.SavePayflowProResponceAsync(refundResponce);


        if (!string.IsNullOrWhiteSpace(refundResponce.Error))
        {
            result.AddError(refundResponce.Error);
        }
        else
        {
            // A partial refund normally gives PartiallyRefunded, but the check below moves it to
            // Refunded when it brings the refunded total up to the order total.
            if (refundPaymentRequest.IsPartialRefund)
                result.NewPaymentStatus = PaymentStatus.PartiallyRefunded;
            else
            {
                result.NewPaymentStatus = PaymentStatus.Refunded;
            }

            // For example, with OrderTotal 100, RefundedAmount 60 and a partial refund of 40, 60 +
            // 40 equals 100 and the status becomes Refunded. The comparison uses the unconverted
            // AmountToRefund and the primary-currency totals.
            if (order.OrderTotal == order.RefundedAmount + refundPaymentRequest.AmountToRefund)
                result.NewPaymentStatus = PaymentStatus.Refunded;
        }


        return result;
    }

    /// <summary>
    /// Voids the asynchronous.
    /// </summary>
    /// <param name="voidPaymentRequest">The void payment request.</param>
    /// <returns></returns>
    public async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
    {
        var result = new VoidPaymentResult();

        var order = voidPaymentRequest.Order;

        var payflowproSetting = await _settingService.LoadSettingAsync<PayflowProSettings>(order.StoreId);
        // The void request sends the full order total, converted to the customer currency when
        // multi-currency is on, and refers to the authorization transaction.
        var amount = order.OrderTotal;

        if (payflowproSetting.SupportMultiCurrency)
        {
            var currency = await _currencyService.GetCurrencyByCodeAsync(voidPaymentRequest.Order.CustomerCurrencyCode);
            amount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(amount, currency);
        }


        var requestArray = new NameValueCollection {
                    { "TENDER","C" } ,
                    { "TRXTYPE","V" } ,
                    { "AMT", amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) } ,
                    { "ORIGID", order.AuthorizationTransactionId } ,
                    { "VERBOSITY","HIGH" } ,
                    {PayflowProDefaults.OrderGuidFieldName , order.OrderGuid.ToString() }
        };

        var voidResponce = await PayflowProHelper.PayflowProCallAsync("V", requestArray, payflowproSetting);

        await order.SavePayflowProResponceAsync(voidResponce);

        // Only a response with no error yields Voided; otherwise the error is added and the status
        // is left unset.
        if (!string.IsNullOrWhiteSpace(voidResponce.Error))
        {
            result.AddError(voidResponce.Error);
        }
        else
        {
            result.NewPaymentStatus = PaymentStatus.Voided;
        }
        return result;

    }

    /// <summary>
    /// Processes the recurring payment asynchronous.
    /// </summary>
    /// <param name="processPaymentRequest">The process payment request.</param>
    /// <returns></returns>
    public Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest)
    {
        // Recurring charges are refused with an error, which matches
        // RecurringPaymentType.NotSupported below.
        var processPaymentResult = new ProcessPaymentResult
        {
            Errors = new[] { "Recurring payment not supported." }
        };
        return Task.FromResult(processPaymentResult);
    }

    /// <summary>
    /// Cancels the recurring payment asynchronous.
    /// </summary>
    /// <param name="cancelPaymentRequest">The cancel payment request.</param>
    /// <returns></returns>
    public Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
    {
        var result = new CancelRecurringPaymentResult()
        {
            Errors = new[] { "Recurring payment not supported." }
        };

        return Task.FromResult(result);
    }

    /// <summary>
    /// Determines whether [is CanRePostProcess payment] [the specified order].
    /// </summary>
    /// <param name="order">The order.</param>
    /// <returns></returns>
    public async Task<bool> CanRePostProcessPaymentAsync(Order order)
    {

        // A null order throws before any settings are loaded.
        ArgumentNullException.ThrowIfNull(order); 

        // Re-posting is allowed only when the order's store uses BeforePayment mode, the mode in
        // which PostProcessPaymentAsync builds the redirect.
        if ((await _settingService.LoadSettingAsync<PayflowProSettings>(order.StoreId)).CreateOrderMode == CreateOrderMode.BeforePayment) return true;

        return false;
    }

    /// <summary>
    /// Validates the payment form asynchronous.
    /// </summary>
    /// <param name="form">The form.</param>
    /// <returns></returns>
    public Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form)
    {
        // Card details are not collected on the store's own form, so there is nothing to check and
        // an empty warning list is returned.
        var warnings = new List<string>();
        return Task.FromResult<IList<string>>(warnings);
    }

    /// <summary>
    /// Gets the payment information asynchronous.
    /// </summary>
    /// <param name="form">The form.</param>
    /// <returns></returns>
    public Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form)
    {

        // An empty request is returned because no payment data is read from the form.
        return Task.FromResult(new ProcessPaymentRequest());
    }

    /// <summary>
    /// Gets a configuration page URL.
    /// </summary>
    public override string GetConfigurationPageUrl()
    {
        // The admin route is appended directly to the store location returned by the web helper.
        return $"{_webHelper.GetStoreLocation()}Admin/PayflowPro/Configure";
    }

    /// <summary>
    /// Gets a type of a view component for displaying plugin in public store
    /// </summary>
    /// <returns>View component type</returns>
    public Type GetPublicViewComponent()
    {
        // The public checkout uses this view component to render the payment method.
        return typeof(PayflowProPaymentViewComponent);
    }



    #endregion

    #region IPaymentMethod

    /// <summary>
    /// Capture, partial refund, full refund and void are all reported as supported, backed by
    /// CaptureAsync, RefundAsync and VoidAsync.
    /// </summary>
    public bool SupportCapture => true;


    public bool SupportPartiallyRefund => true;

    public bool SupportRefund => true;

    public bool SupportVoid => true;

    public RecurringPaymentType RecurringPaymentType => RecurringPaymentType.NotSupported;

    /// <summary>
    /// BeforePayment mode reports Redirection, which leads the platform to call
    /// PostProcessPaymentAsync for the redirect; any other mode reports Standard.
    /// </summary>
    public PaymentMethodType PaymentMethodType
    {
        get
        {
            if (_PayflowProSettings.CreateOrderMode == CreateOrderMode.BeforePayment)
                return PaymentMethodType.Redirection;
            else
                return PaymentMethodType.Standard;
        }
    }

    /// <summary>
    /// The SkipPaymentInfo setting is honoured only in BeforePayment mode; in other modes the
    /// payment info step is always shown.
    /// </summary>
    public bool SkipPaymentInfo
    {
        get
        {
            if (_PayflowProSettings.CreateOrderMode == CreateOrderMode.BeforePayment)
                return _PayflowProSettings.SkipPaymentInfo;
            else
                return false;
        }
    }

    /// <summary>
    /// Gets a payment method description that will be displayed on checkout pages in the public store
    /// </summary>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the payment method description
    /// </returns>
    public async Task<string> GetPaymentMethodDescriptionAsync()
    {
        return await _localizationService.GetResourceAsync(PayflowProDefaults.PaymentMethodDescription);
    }

    /// <summary>
    /// Install the plugin
    /// </summary>
    /// <returns>A task that represents the asynchronous operation</returns>
    public override async Task InstallAsync()
    {
        //data settings
        await InstallLocaleResources.InstallAsync();
        // Defaults are saved for store id 0, the shared value for all stores, with an empty
        // SerialNumber, AuthorizeAndCapture, AfterPayment mode, no fee and debug output off.
        await _settingService.SaveSettingAsync(new PayflowProSettings
        {
            SerialNumber = "",
            TransactMode = TransactMode.AuthorizeAndCapture,
            CreateOrderMode = CreateOrderMode.AfterPayment,
            AdditionalFee = decimal.Zero,
            showDebugInfo = false,
            SkipPaymentInfo = false
        }, 0);
        // The system name is added to the active payment methods only if it is not already there,
        // and payment settings are saved only when that list changes.
        if (!_paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
        {
            _paymentSettings.ActivePaymentMethodSystemNames.Add(PluginDescriptor.SystemName);

            await _settingService.SaveSettingAsync(_paymentSettings);
        }

        await base.InstallAsync();
    }

    /// <summary>
    /// Uninstall the plugin
    /// </summary>
    /// <returns>A task that represents the asynchronous operation</returns>
    public override async Task UninstallAsync()
    {
        // Removes the locale resources under the plugin's config key and deletes all
        // PayflowProSettings before the method is dropped from the active list.
        await InstallLocaleResources.UnInstallAsync(PayflowProDefaults.ConfigKey);
        await _settingService.DeleteSettingAsync<PayflowProSettings>();
        if (_paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
        {
            _paymentSettings.ActivePaymentMethodSystemNames.Remove(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(_paymentSettings);
        }

        await base.UninstallAsync();
    }

    #endregion
    #region Utilities
    /// <summary>
    /// Writes only when debug was on at construction and a logger exists, so callers that already
    /// test _IsDebug get the same result.
    /// </summary>
    private async Task Log(string message)
    {
        if (_IsDebug && _logger != null) 
        await _logger.LogMessageAsync(message);
    }

    /// <summary>
    /// Builds a URL helper from the current ActionContext, so it only works while an MVC action is
    /// running.
    /// </summary>
    private IUrlHelper GetUrlHelper() => _urlHelperFactory.GetUrlHelper(_actionContextAccessor.ActionContext);
    #endregion
}
