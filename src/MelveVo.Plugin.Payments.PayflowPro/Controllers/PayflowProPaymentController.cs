/*
 * Handles the customer's return from the card gateway after checkout and turns the returned query
 * string into a settled order, a redirect or an error page. ReturnHandler checks that the plugin
 * is loaded and active, then passes Request.Query to HandleReturnDataAsync, which does all
 * validation and order updates and reports back an order id and a list of error messages.
 * Validation runs in a fixed order: required fields present, RESULT equal to "0", an inquiry call
 * to the gateway confirming TYPE, AMT and USER1, and finally AMT matching the order total. USER1
 * carries the order GUID; depending on CreateOrderMode the order is either looked up or placed
 * from the current cart through GetNopOrderAsync. Debug logging depends on one setting read in the
 * constructor.
 */
using MelveVo.Plugin.Payments.PayflowPro.Domain;
using MelveVo.Plugin.Payments.PayflowPro.Helpers;
using MelveVo.Plugin.Payments.PayflowPro.Models;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Controllers;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using NopOrder = Nop.Core.Domain.Orders.Order;

namespace MelveVo.Plugin.Payments.PayflowPro.Controllers
{
    /// <summary>
    /// Represents a payment controller
    /// </summary>
    public class PayflowProPaymentController : BasePaymentController
    {
        #region Fields

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ILocalizationService _localizationService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IStoreContext _storeContext;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly IOrderService _orderService;
        private readonly IProductService _productService;
        private readonly IOrderProcessingService _orderProcessingService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IWorkContext _workContext;
        private readonly IWebHelper _webHelper;
        private readonly ILogger _logger;
        private readonly PayflowProSettings _payflowProSettings;
        /// <summary>
        /// Copied from the settings once per controller instance and used to gate every debug log
        /// write.
        /// </summary>
        private bool _debugMode;
        private readonly ZENDATRALogger.ZENDATRALogger _zendatraLogger;

        #endregion

        #region Ctor

        public PayflowProPaymentController(
            IHttpContextAccessor httpContextAccessor,
            ILocalizationService localizationService,
            IGenericAttributeService genericAttributeService,
            IStoreContext storeContext,
            IPaymentPluginManager paymentPluginManager,
            IOrderService orderService,
            IProductService productService,
            IOrderProcessingService orderProcessingService,
            IOrderTotalCalculationService orderTotalCalculationService,
            IShoppingCartService shoppingCartService,
            IWorkContext workContext,
            IWebHelper webHelper,
            ILogger logger,
            PayflowProSettings payflowProSettings)
        {
            _httpContextAccessor = httpContextAccessor;
            _localizationService = localizationService;
            _genericAttributeService = genericAttributeService;
            _storeContext = storeContext;
            _paymentPluginManager = paymentPluginManager;
            _orderService = orderService;
            _productService = productService;
            _orderProcessingService = orderProcessingService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _shoppingCartService = shoppingCartService;
            _workContext = workContext;
            _webHelper = webHelper;
            _logger = logger;
            _payflowProSettings = payflowProSettings;
            _debugMode = _payflowProSettings.showDebugInfo;
            // The logger gets the same debug flag, so debug output is switched on or off by the
            // single showDebugInfo setting.
            _zendatraLogger = new ZENDATRALogger.ZENDATRALogger(_debugMode);
        }

        #endregion

        #region Utility

        /// <summary>
        /// write a message to a log
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private async Task LogMessageWithZENDATRAAsync(string message)
        {
            // Writes nothing unless debug mode is on, so callers that test _debugMode first only
            // skip building the message.
            if (_debugMode && _zendatraLogger != null)
            {
                await _zendatraLogger.LogMessageAsync(message);
            }
        }

        /// <summary>
        /// Gets the full path of a plugin view
        /// </summary>
        /// <param name="viewName">View name</param>
        /// <returns>View path</returns>
        private string GetViewPath(string viewName)
        {
            // For example, "PaymentInfo" gives
            // "~/Plugins/MelveVo.Payments.PayflowPro/Views/PaymentInfo.cshtml".
            return "~/Plugins/MelveVo.Payments.PayflowPro/Views/" + viewName + ".cshtml";
        }

        /// <summary>
        /// Returns the value of a request parameter.
        /// </summary>
        /// <param name="key">Key to look up</param>
        /// <param name="query">Query collection</param>
        /// <returns></returns>
        private string GetValueBykey(string key, IQueryCollection query)
        {
            // The passed collection is tried first and the web helper's query-string lookup is the
            // fallback; a key repeated in the query comes back as its values joined with commas by
            // StringValues.ToString.
            var value = query.Keys.Contains(key)
                ? query[key].ToString()
                : _webHelper.QueryString<string>(key);
            // Null becomes an empty string, so callers can test with IsNullOrEmpty and compare
            // with == without their own null checks.
            return value ?? string.Empty;
        }

        /// <summary>
        /// Gets an order
        /// </summary>
        /// <param name="orderGuid">The Guid of the Order to load</param>
        /// <returns>A task that will hold nop order</returns>
        private async Task<(NopOrder order, IList<string> errorMessages)> GetNopOrderAsync(Guid orderGuid)
        {
            var errorMessages = new List<string>();

            if (_debugMode)
                await LogMessageWithZENDATRAAsync("GetNopOrderAsync");

            var cart = await _shoppingCartService.GetShoppingCartAsync(customer: await _workContext.GetCurrentCustomerAsync(), shoppingCartType: ShoppingCartType.ShoppingCart, storeId: (await _storeContext.GetCurrentStoreAsync()).Id);

            // With an empty cart there is nothing to place, so no order is attempted.
            if (!cart.Any())
            {
                errorMessages.Add(await _localizationService.GetResourceAsync("Payment.PayflowPro.Message.EmptyCart"));
                return (null, errorMessages);
            }

            // Only the total is used; a null total means the cart could not be priced and the
            // order is refused.
            var (shoppingCartTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);

            if (!shoppingCartTotal.HasValue)
            {
                errorMessages.Add(await _localizationService.GetResourceAsync("Payment.PayflowPro.Message.InvalidOrder"));
                return (null, errorMessages);
            }

            try
            {
                //store payment method in generic attributes for later use on completion forwarding (since cart is cleared)
                int storeId;

                var currentCustomer = await _workContext.GetCurrentCustomerAsync();

                var store = await _storeContext.GetCurrentStoreAsync();
                storeId = store.Id;

                await _genericAttributeService.SaveAttributeAsync(currentCustomer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PayflowProDefaults.SystemName, storeId);

                var processPaymentRequest = new ProcessPaymentRequest();

                processPaymentRequest.StoreId = storeId;
                processPaymentRequest.CustomerId = currentCustomer.Id;
                processPaymentRequest.PaymentMethodSystemName = PayflowProDefaults.SystemName;
                // The GUID sent back by the gateway becomes the new order's GUID, tying the placed
                // order to the USER1 value the inquiry confirmed.
                processPaymentRequest.OrderGuid = orderGuid;

                var placeOrderResult = await _orderProcessingService.PlaceOrderAsync(processPaymentRequest);
                if (placeOrderResult.Success)
                    return (placeOrderResult.PlacedOrder, errorMessages);

                // On a failed placement the generic inactive-order message comes first, followed
                // by each error PlaceOrderAsync reported.
                errorMessages.Add(await _localizationService.GetResourceAsync("Payment.PayflowPro.Message.OrderInactive"));

                foreach (var error in placeOrderResult.Errors)
                    errorMessages.Add(string.Format("{0}", error));
            }
            catch (Exception exc)
            {
                // The inner exception's message is preferred when present and is formatted into
                // the localized text as {0}.
                errorMessages.Add(string.Format(await _localizationService.GetResourceAsync("Payment.PayflowPro.Message.ReturnHandlerException"), exc.InnerException != null ? exc.InnerException.Message : exc.Message));
            }

            return (null, errorMessages);
        }

        /// <summary>
        /// Process payment data and mark order as paid, if return succesfull
        /// </summary>
        /// <param name="parameters">Request collection object</param>
        /// <returns>Order mark as paid flag and Order ID</returns>
        private async Task<(IList<string> ErrorMessages, int OrderId)> HandleReturnDataAsync(IQueryCollection parameters)
        {
            var errorMessages = new List<string>();
            var myOrderId = 0;

            try
            {
                if (_debugMode)
                {
                    var logData = new StringBuilder();
                    logData.AppendLine("HandleReturnData:");
                    foreach (var item in parameters)
                    {
                        logData.AppendLine($"{item.Key}: {item.Value}");
                    }
                    await LogMessageWithZENDATRAAsync(logData.ToString());
                }

                //In case of an empty response
                if (string.IsNullOrEmpty(GetValueBykey("RESULT", parameters)) 
                    || string.IsNullOrEmpty(GetValueBykey("PNREF", parameters)) 
                    || string.IsNullOrEmpty(GetValueBykey("TYPE", parameters)))
                {
                    // Any of RESULT, PNREF or TYPE missing or empty stops processing before the
                    // gateway is contacted.
                    errorMessages.Add(await _localizationService.GetResourceAsync("Payment.PayflowPro.Message.UnexpectedResponse"));
                    return (errorMessages, myOrderId);
                }

                var myResult = GetValueBykey("RESULT", parameters);
                var myRespMsg = GetValueBykey("RESPMSG", parameters);
                var oPNRef = GetValueBykey("PNREF", parameters);
                var myTrxType = GetValueBykey("TYPE", parameters);
                var oAuthCode = GetValueBykey("AUTHCODE", parameters);

                // RESULT must be exactly "0"; any other value is rejected with RESULT and RESPMSG
                // in an unlocalized message.
                if (myResult != "0")
                {
                    //Transaction failed
                    errorMessages.Add(string.Format("Transaction failed. RESULT: {0}, RESPMSG: {1}", myResult, myRespMsg));
                    return (errorMessages, myOrderId);
                }

                //The gateway must confirm the transaction, its type, amount and order
                var inquiry = await PayflowProHelper.PayflowProCallAsync("I", new NameValueCollection { { "TRXTYPE", "I" }, { "TENDER", "C" }, { "ORIGID", oPNRef } }, _payflowProSettings);
                // The call must report no error and ORIGRESULT "0", and TYPE, AMT and USER1 must
                // match the query as exact strings; for example "10.00" from the gateway against
                // "10.0" in the query fails.
                if (!string.IsNullOrWhiteSpace(inquiry.Error) || inquiry.ResponseValueCollection["ORIGRESULT"] != "0"
                    || new[] { "TYPE", "AMT", "USER1" }.Any(key => inquiry.ResponseValueCollection[key] != GetValueBykey(key, parameters)))
                {
                    errorMessages.Add(string.Format(await _localizationService.GetResourceAsync("Payment.PayflowPro.Message.NotConfirmed"), oPNRef));
                    return (errorMessages, myOrderId);
                }

                //Get your order identifier for your system 
                var myOrderGuidText = GetValueBykey("USER1", parameters);
                // A USER1 that is not a valid GUID goes to the OrderNotFound branch further down.
                if (Guid.TryParse(myOrderGuidText, out var myOrderGuid))
                {
                    NopOrder order = null;

                    // In BeforePayment mode the order already exists and is looked up; in any
                    // other mode it is placed now from the cart.
                    if (_payflowProSettings.CreateOrderMode == CreateOrderMode.BeforePayment)
                    {
                        order = await _orderService.GetOrderByGuidAsync(myOrderGuid);
                    }
                    else
                    {
                        //GetNopOrder will create a new nop order.
                        var (nopOrder, nopErrors) = await GetNopOrderAsync(myOrderGuid);
                        // Errors from placing the order are passed up unchanged with the id still
                        // 0.
                        if (nopErrors.Any())
                        {
                            return (nopErrors, myOrderId);
                        }
                        order = nopOrder;
                    }
                    
                    if (order == null)
                    {
                        errorMessages.Add(string.Format(await _localizationService.GetResourceAsync("Payment.PayflowPro.Message.OrderNotFound"), myOrderGuidText));
                        return (errorMessages, myOrderId);
                    }

                    // Set before the paid check so that an order that cannot be marked as paid
                    // still returns its id with no errors, sending the customer to the completion
                    // page with the order left as it was.
                    myOrderId = order.Id;

                    if (_orderProcessingService.CanMarkOrderAsPaid(order))
                    {
                        //Order Amount is Correct?
                        var myAmt = GetValueBykey("AMT", parameters);
                        // AMT is parsed with en-US rules and compared with the order total rounded
                        // to two places away from zero; with multi-currency on, the total is first
                        // converted. For example, total 10.00 at rate 0.9125 gives 9.125, rounded
                        // to 9.13, so AMT "9.13" matches.
                        if (decimal.TryParse(myAmt, NumberStyles.Number, new CultureInfo("en-US").NumberFormat, out var myDecimal)
                            && Math.Round(_payflowProSettings.SupportMultiCurrency ? order.OrderTotal * order.CurrencyRate : order.OrderTotal, 2, MidpointRounding.AwayFromZero) == myDecimal)
                        {
                            //Yes, all correct
                            //Add order note 
                            var myReturnInfo = new StringBuilder();
                            // The note lists every returned query parameter under this heading,
                            // whatever the order's products are, and is hidden from the customer.
                            myReturnInfo.AppendLine("Recurring payment transaction");
                            foreach (var item in parameters)
                            {
                                myReturnInfo.AppendLine($"{item.Key}: {item.Value}");
                            }
                            await _orderService.InsertOrderNoteAsync(new OrderNote
                            {
                                OrderId = order.Id,
                                Note = myReturnInfo.ToString(),
                                DisplayToCustomer = false,
                                CreatedOnUtc = DateTime.UtcNow
                            });

                            //First one or autorization transaction
                            var orderItems = await _orderService.GetOrderItemsAsync(order.Id);
                            // If any product in the order is recurring, the PNREF is stored only
                            // as the subscription id and the capture and authorization fields are
                            // left untouched.
                            var products = await _productService.GetProductsByIdsAsync(orderItems.Select(o => o.ProductId).ToArray());
                            if (products.Any(p => p.IsRecurring))
                            {
                                order.SubscriptionTransactionId = oPNRef;
                            }
                            else
                            {
                                // TYPE "S" is stored as a capture; any other type is stored as an
                                // authorization together with the auth code.
                                if (myTrxType == "S")
                                {
                                    order.CaptureTransactionId = oPNRef;
                                    order.CaptureTransactionResult = myRespMsg;
                                }
                                else
                                {
                                    order.AuthorizationTransactionId = oPNRef;
                                    order.AuthorizationTransactionResult = myRespMsg;
                                    order.AuthorizationTransactionCode = oAuthCode;
                                }
                            }

                            // The transaction ids are saved before the status change below.
                            await _orderService.UpdateOrderAsync(order);

                            // Checked again after the update; TYPE "S" marks the order paid and
                            // any other type marks it authorized.
                            if (_orderProcessingService.CanMarkOrderAsPaid(order))
                            {
                                if (myTrxType == "S")
                                    await _orderProcessingService.MarkOrderAsPaidAsync(order);
                                else
                                    await _orderProcessingService.MarkAsAuthorizedAsync(order);
                            }

                            myOrderId = order.Id;
                        }
                        else
                        {
                            errorMessages.Add(string.Format(await _localizationService.GetResourceAsync("Payment.PayflowPro.Message.IncorrectAmount"), order.OrderTotal, myAmt));
                            // Returns id 0 so the caller shows the errors rather than the
                            // completion page; the message shows order.OrderTotal next to the raw
                            // AMT text.
                            return (errorMessages, 0);
                        }
                    }
                }
                else
                {
                    errorMessages.Add(string.Format(await _localizationService.GetResourceAsync("Payment.PayflowPro.Message.OrderNotFound"), myOrderGuidText));
                    return (errorMessages, myOrderId);
                }
            }
            catch (Exception exc)
            {
                // Reset so an exception thrown after the order was found does not lead to a
                // redirect to the completion page.
                myOrderId = 0;
                errorMessages.Add(string.Format(await _localizationService.GetResourceAsync("Payment.PayflowPro.Message.UnexpectedException"), exc.InnerException != null ? exc.InnerException.Message : exc.Message));
            }

            return (errorMessages, myOrderId);
        }

        /// <summary>
        /// Shows an error message
        /// </summary>
        /// <param name="errorMessage">Error message</param>
        /// <returns>View with the error message</returns>
        public IActionResult ErrorMessageString(string errorMessage)
        {
            var model = new ErrorMessageModel();
            model.Warnings.Add(errorMessage);
            return View(GetViewPath("PaymentInfo"), model);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Handles the return from the payment gateway
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public async Task<IActionResult> ReturnHandler(IpnModel model)
        {
            // A missing plugin, one that is not a PayflowProProcessor, or an inactive one throws
            // NopException, which is not caught here.
            var pluginDescriptor = await _paymentPluginManager.LoadPluginBySystemNameAsync(PayflowProDefaults.SystemName)
                ?? throw new NopException("Payflow Pro module cannot be loaded");

            if (!(pluginDescriptor is PayflowProProcessor) || !_paymentPluginManager.IsPluginActive(pluginDescriptor))
                throw new NopException("Payflow Pro module cannot be loaded");

            var logData = new StringBuilder();
            if (_debugMode)
            {
                logData.AppendLine("Start ReturnHandler");
                logData.AppendLine($"Called: {Request.Path}");
                logData.AppendLine("Headers:");
                foreach (var item in Request.Query)
                {
                    logData.AppendLine($"{item.Key}: {item.Value}");
                }
                await LogMessageWithZENDATRAAsync(logData.ToString());
                // Reset so the error log written later holds only the error lines, not this debug
                // dump.
                logData = new StringBuilder();
            }

            var (myErrorMessages, myOrderId) = await HandleReturnDataAsync(Request.Query);

            // A nonzero id goes to the checkout-completed page for that order.
            if (myOrderId != 0)
            {
                return RedirectToRoute("CheckoutCompleted", new { orderId = myOrderId });
            }
            
            // With no order id and no errors the customer is sent to the home page.
            if (!myErrorMessages.Any())
            {
                return RedirectToAction("Index", "Home", new { area = "" });
            }

            foreach (var myError in myErrorMessages)
            {
                logData.AppendLine(string.Format("Payflow Pro Error: {0}", myError));
            }
            // Errors always go to the platform log, whatever the debug setting; the debug logger
            // gets a copy only in debug mode.
            await _logger.ErrorAsync(logData.ToString());
            
            if (_debugMode)
            {
                logData = new StringBuilder();
                logData.AppendLine("End ReturnHandler, errors occured:");
                foreach (var myError in myErrorMessages)
                {
                    logData.AppendLine(string.Format("Payflow Pro Error: {0}", myError));
                }
                await LogMessageWithZENDATRAAsync(logData.ToString());
            }

            // The error list becomes the warnings shown on the PaymentInfo view.
            var myModel = new ErrorMessageModel() { Warnings = myErrorMessages };

            return View(GetViewPath("PaymentInfo"), myModel);
        }

        #endregion
    }
}
