/*
 * Runs the customer's checkout and the admin's order actions end to end, against the gateway stub
 * that StoreHost maps at /payflow/api and /payflow/link. Control passes from the store's confirm
 * or payment-info step, to the hosted page, which is paid or cancelled through OnHostedPageAsync,
 * and then back through the Location the gateway redirects to. Results are read from the
 * payment-status element and from the admin page of order 1, which is the first order in each
 * fresh store. PaidOrderAsync prepares a paid or authorized order for the capture, refund and void
 * tests.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Directory;
using Nop.Data;
using Nop.Services.Common;

namespace MelveVo.Plugin.Payments.PayflowPro.Tests;

/// <summary>
/// The customer's and the admin's payment jobs, through the stand-in store and the gateway stand-in
/// </summary>
public class PaymentTests
{
    /// <summary>
    /// Gives the text of the payment-status element, or an empty string when the page has none.
    /// </summary>
    private static string Status(string page) => StoreHost.Find(page, "id=\"payment-status\">([^<]*)");

    private static async Task<string> OrderPageAsync(StoreHost store, string action = "Edit", string amount = null) =>
        (await store.SendAsync($"/Admin/Order/{action}/1", action == "Edit" ? null : new Dictionary<string, string> { ["amount"] = amount ?? "" })).Page;

    /// <summary>Buys a product with the order created after payment: gives the hosted checkout's address in the payment info step</summary>
    private static async Task<string> PaymentInfoCheckoutUrlAsync(StoreHost store, int productId = 1)
    {
        await store.AddToCartAsync(productId);
        // With the order created after payment, the checkout page embeds the hosted checkout in an
        // iframe, and its src is the address returned here.
        return StoreHost.Find((await store.SendAsync("/Checkout")).Page, "<iframe id=\"payflowpro-checkout\" src=\"([^\"]*)");
    }

    /// <summary>A store where the customer paid the T-shirt, 25.00, with the order created before payment</summary>
    private static async Task<StoreHost> PaidOrderAsync(string transactModeId)
    {
        var store = new StoreHost();
        await store.ConfigureAsync(values: ("TransactModeId", transactModeId));
        // The redirect address from the hosted page is followed, so the store handles the return
        // before the test goes on. TransactModeId "1" leaves the order Authorized and "2" leaves
        // it Paid, as the theory below shows.
        await store.SendAsync((await store.OnHostedPageAsync(await store.ConfirmOrderAsync())).ToString());
        return store;
    }

    [Theory]
    [InlineData("2", "Paid", "capture-id")]
    [InlineData("1", "Authorized", "authorization-id")]
    public async Task PayWithTheOrderCreatedBeforePayment(string transactModeId, string status, string transactionIdField)
    {
        using var store = new StoreHost();
        await store.ConfigureAsync(values: ("TransactModeId", transactModeId));
        await store.ResolveAsync(async services =>
        {
            //a billing name in Cyrillic, and a shipping address in another country
            var addresses = services.GetRequiredService<IAddressService>();
            var canada = new Country { Name = "Canada", TwoLetterIsoCode = "CA" };
            services.GetRequiredService<IRepository<Country>>().Insert(canada);
            (await addresses.GetAddressByIdAsync(1)).FirstName = "Иван";
            // The country id is returned only because ResolveAsync takes a function that gives a
            // Task of a value.
            return (await addresses.GetAddressByIdAsync(2)).CountryId = canada.Id;
        });
        var checkoutUrl = await store.ConfirmOrderAsync();
        // The store puts the secure token that the gateway issued into the query of the hosted
        // checkout address, which is what HostedPage reads.
        Assert.StartsWith(PayflowProDefaults.PayFlowLink + "?SECURETOKEN=", checkoutUrl);

        var (url, page) = await store.SendAsync((await store.OnHostedPageAsync(checkoutUrl)).ToString());
        Assert.Equal("/checkout/completed/1", url.AbsolutePath);
        Assert.Equal(status, Status(page));
        var orderPage = await OrderPageAsync(store);
        // For a sale, the PNREF in the order notes must equal capture-id. For an authorization it
        // must equal authorization-id.
        Assert.Contains($"PNREF: {StoreHost.Find(orderPage, $"id=\"{transactionIdField}\">([^<]+)")}", orderPage);
        // The page HTML-encodes the Cyrillic name, so it is decoded before the search.
        Assert.Contains("FIRSTNAME=Иван", WebUtility.HtmlDecode(orderPage));
        Assert.Contains("COUNTRY=US, BILLTOCOUNTRY=US", orderPage);
        Assert.Contains("SHIPTOCOUNTRY=CA, SHIPTOEMAIL=john@example.com", orderPage);
    }

    [Fact]
    public async Task PayWithTheOrderCreatedAfterPayment()
    {
        using var store = new StoreHost();
        await store.ConfigureAsync(values: ("CreateOrderModeId", "2"));
        var checkoutUrl = await PaymentInfoCheckoutUrlAsync(store, 2);
        // Product 2 costs 12.50. The hosted page shows AMT and CURRENCY as they were sent when the
        // token was requested.
        Assert.Contains("Amount: 12.50 USD", await store.Client.GetStringAsync(checkoutUrl));

        var (url, page) = await store.SendAsync((await store.OnHostedPageAsync(checkoutUrl)).ToString());
        Assert.Equal("/checkout/completed/1", url.AbsolutePath);
        Assert.Equal("Paid", Status(page));

        //the cart grows after the hosted checkout was shown
        checkoutUrl = await PaymentInfoCheckoutUrlAsync(store, 2);
        await store.AddToCartAsync(1);
        // The token still holds 12.50, but adding product 1 raised the cart total, so the store
        // refuses to complete the payment.
        Assert.Contains("The amount paid does not match the order total.", (await store.SendAsync((await store.OnHostedPageAsync(checkoutUrl)).ToString())).Page);
    }

    [Fact]
    public async Task CaptureMakesAnAuthorizedOrderPaid()
    {
        using var store = await PaidOrderAsync("1");
        var page = await OrderPageAsync(store, "Capture");
        Assert.Equal("Paid", Status(page));
        // The capture is answered with a new PNREF, twelve uppercase hex characters cut from a
        // GUID.
        Assert.Matches("id=\"capture-id\">[0-9A-F]{12}<", page);
    }

    [Fact]
    public async Task APartialRefundThenTheRestMakeTheOrderPartiallyRefundedThenRefunded()
    {
        using var store = await PaidOrderAsync("2");
        // The sale is 25.00. Refunding 10.00 leaves 15.00, so asking for 20.00 exceeds what is
        // left and the gateway answers Credit error (105). Refunding exactly 15.00 then succeeds
        // and makes the order Refunded.
        Assert.Equal("PartiallyRefunded", Status(await OrderPageAsync(store, "Refund", "10.00")));
        Assert.Contains("Credit error", await OrderPageAsync(store, "Refund", "20.00"));
        Assert.Equal("Refunded", Status(await OrderPageAsync(store, "Refund", "15.00")));
    }

    [Fact]
    public async Task VoidMakesAnAuthorizedOrderVoided()
    {
        using var store = await PaidOrderAsync("1");
        Assert.Equal("Voided", Status(await OrderPageAsync(store, "Void")));
        // The void closes the authorization, so a later capture (D) hits the closed case and is
        // answered with Capture error (111).
        Assert.Contains("Capture error", await OrderPageAsync(store, "Capture"));
    }

    [Theory]
    [InlineData("1")]
    [InlineData("2")]
    public async Task AnEuroOrderWithMultiCurrencyIsPaidWithTheConvertedAmount(string createOrderModeId)
    {
        using var store = new StoreHost();
        await store.ConfigureAsync(values: [("SupportMultiCurrency", "true"), ("CreateOrderModeId", createOrderModeId)]);
        await store.SendAsync("/Home/SetCurrency", new Dictionary<string, string> { ["currencyId"] = "2" });
        var checkoutUrl = createOrderModeId == "1" ? await store.ConfirmOrderAsync() : await PaymentInfoCheckoutUrlAsync(store);
        // Product 1 is shown at its converted EUR amount in both order modes, because
        // PaymentInfoCheckoutUrlAsync also buys product 1 by default.
        Assert.Contains("Amount: 22.50 EUR", await store.Client.GetStringAsync(checkoutUrl));
        Assert.Equal("Paid", Status((await store.SendAsync((await store.OnHostedPageAsync(checkoutUrl)).ToString())).Page));
    }

    [Fact]
    public async Task TheGatewaysRefusalOfTheSecureTokenReachesTheErrorPage()
    {
        using var store = new StoreHost();
        // A blank Partner trips the gateway's missing-credential check. The confirm then redirects
        // to the error page, which shows the gateway's RESPMSG.
        await store.ConfigureAsync(values: ("Partner", ""));
        var (url, page) = await store.SendAsync(await store.ConfirmOrderAsync());
        Assert.Equal(PayflowProDefaults.ErrorPagePath, url.AbsolutePath);
        Assert.Contains("User authentication failed: PARTNER is missing", page);
    }

    [Fact]
    public async Task TheReturnHandlerWarnsOfAFailedUnconfirmedOrCancelledPayment()
    {
        using var store = new StoreHost();
        await store.ConfigureAsync();
        var returnUrl = (await store.OnHostedPageAsync(await store.ConfirmOrderAsync())).ToString();

        // Only tampered copies of the return address are sent, never the genuine one, so the order
        // is still Pending afterwards.
        Assert.Contains("Transaction failed. RESULT: 12", (await store.SendAsync(returnUrl.Replace("RESULT=0", "RESULT=12"))).Page);
        Assert.Contains("Payflow Pro did not confirm the transaction MADEUP000000.", (await store.SendAsync(Regex.Replace(returnUrl, "PNREF=[^&]*", "PNREF=MADEUP000000"))).Page);
        Assert.Equal("Pending", Status(await OrderPageAsync(store)));

        // The second order is cancelled on the hosted page. The gateway drops the token and
        // redirects to CANCELURL.
        var cancelUrl = await store.OnHostedPageAsync(await store.ConfirmOrderAsync(), "cancel");
        Assert.Contains("The payment was not completed", (await store.SendAsync(cancelUrl.ToString())).Page);
    }
}
