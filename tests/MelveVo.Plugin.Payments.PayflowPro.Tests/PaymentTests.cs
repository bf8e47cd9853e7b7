using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Payments.PayflowPro.Tests;

/// <summary>
/// The customer's and the admin's payment jobs, through the stand-in store and the gateway stand-in
/// </summary>
public class PaymentTests
{
    private static string Status(string page) => StoreHost.Find(page, "id=\"payment-status\">([^<]*)");

    private static async Task<string> OrderPageAsync(StoreHost store, string action = "Edit", string amount = null) =>
        (await store.SendAsync($"/Admin/Order/{action}/1", action == "Edit" ? null : new Dictionary<string, string> { ["amount"] = amount ?? "" })).Page;

    /// <summary>A store where the customer paid the T-shirt, 25.00, with the order created before payment</summary>
    private static async Task<StoreHost> PaidOrderAsync(string transactModeId)
    {
        var store = new StoreHost();
        await store.ConfigureAsync(values: ("TransactModeId", transactModeId));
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
        var checkoutUrl = await store.ConfirmOrderAsync();
        Assert.StartsWith(PayflowProDefaults.PayFlowLink + "?SECURETOKEN=", checkoutUrl);

        var (url, page) = await store.SendAsync((await store.OnHostedPageAsync(checkoutUrl)).ToString());
        Assert.Equal("/checkout/completed/1", url.AbsolutePath);
        Assert.Equal(status, Status(page));
        var orderPage = await OrderPageAsync(store);
        Assert.Contains($"PNREF: {StoreHost.Find(orderPage, $"id=\"{transactionIdField}\">([^<]+)")}", orderPage);
    }

    [Fact]
    public async Task PayWithTheOrderCreatedAfterPayment()
    {
        using var store = new StoreHost();
        await store.ConfigureAsync(values: ("CreateOrderModeId", "2"));
        await store.AddToCartAsync(2);
        var checkoutUrl = StoreHost.Find((await store.SendAsync("/Checkout")).Page, "<iframe id=\"payflowpro-checkout\" src=\"([^\"]*)");
        Assert.Contains("Amount: 12.50 USD", await store.Client.GetStringAsync(checkoutUrl));

        var (url, page) = await store.SendAsync((await store.OnHostedPageAsync(checkoutUrl)).ToString());
        Assert.Equal("/checkout/completed/1", url.AbsolutePath);
        Assert.Equal("Paid", Status(page));
    }

    [Fact]
    public async Task CaptureMakesAnAuthorizedOrderPaid()
    {
        using var store = await PaidOrderAsync("1");
        var page = await OrderPageAsync(store, "Capture");
        Assert.Equal("Paid", Status(page));
        Assert.Matches("id=\"capture-id\">[0-9A-F]{12}<", page);
    }

    [Fact]
    public async Task APartialRefundThenTheRestMakeTheOrderPartiallyRefundedThenRefunded()
    {
        using var store = await PaidOrderAsync("2");
        Assert.Equal("PartiallyRefunded", Status(await OrderPageAsync(store, "Refund", "10.00")));
        Assert.Contains("Credit error", await OrderPageAsync(store, "Refund", "20.00"));
        Assert.Equal("Refunded", Status(await OrderPageAsync(store, "Refund", "15.00")));
    }

    [Fact]
    public async Task VoidMakesAnAuthorizedOrderVoided()
    {
        using var store = await PaidOrderAsync("1");
        Assert.Equal("Voided", Status(await OrderPageAsync(store, "Void")));
        Assert.Contains("Capture error", await OrderPageAsync(store, "Capture"));
    }

    [Fact]
    public async Task AnEuroOrderWithMultiCurrencySendsTheConvertedAmount()
    {
        using var store = new StoreHost();
        await store.ConfigureAsync(values: ("SupportMultiCurrency", "true"));
        await store.SendAsync("/Home/SetCurrency", new Dictionary<string, string> { ["currencyId"] = "2" });
        Assert.Contains("Amount: 22.50 EUR", await store.Client.GetStringAsync(await store.ConfirmOrderAsync()));
    }

    [Fact]
    public async Task TheGatewaysRefusalOfTheSecureTokenReachesTheErrorPage()
    {
        using var store = new StoreHost();
        await store.ConfigureAsync(values: ("Partner", ""));
        var (url, page) = await store.SendAsync(await store.ConfirmOrderAsync());
        Assert.Equal(PayflowProDefaults.ErrorPagePath, url.AbsolutePath);
        Assert.Contains("User authentication failed: PARTNER is missing", page);
    }

    [Fact]
    public async Task TheReturnHandlerWarnsOfAFailedTamperedUnknownOrCancelledPayment()
    {
        using var store = new StoreHost();
        await store.ConfigureAsync();
        var returnUrl = (await store.OnHostedPageAsync(await store.ConfirmOrderAsync())).ToString();
        var unknownOrderGuid = Guid.NewGuid();

        Assert.Contains("Transaction failed. RESULT: 12", (await store.SendAsync(returnUrl.Replace("RESULT=0", "RESULT=12"))).Page);
        Assert.Contains("The amount paid does not match the order total.", (await store.SendAsync(returnUrl.Replace("AMT=25.00", "AMT=1.00"))).Page);
        Assert.Contains($"The order {unknownOrderGuid} was not found.", (await store.SendAsync(Regex.Replace(returnUrl, "USER1=[^&]*", $"USER1={unknownOrderGuid}"))).Page);
        Assert.Equal("Pending", Status(await OrderPageAsync(store)));

        var cancelUrl = await store.OnHostedPageAsync(await store.ConfirmOrderAsync(), "cancel");
        Assert.Contains("The payment was not completed", (await store.SendAsync(cancelUrl.ToString())).Page);
    }
}
