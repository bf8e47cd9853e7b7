using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelveVo.Plugin.Payments.PayflowPro.Tests;

/// <summary>
/// The stand-in store, started on a loopback port with the gateway stand-in it maps, and a customer's browser on it
/// </summary>
public sealed class StoreHost : IDisposable
{
    private readonly WebApplicationFactory<Program> _factory = new();

    public HttpClient Client { get; }

    public StoreHost(bool install = true)
    {
        // Port 0 lets the system pick a free port; the real address is read back once the server
        // is listening.
        _factory.UseKestrel(options => options.Listen(IPAddress.Loopback, 0));
        _factory.StartServer();
        var address = _factory.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        // Redirects are not followed automatically, so SendAsync can track the final address and
        // callers can read Location headers.
        Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(address) };
        // These are static, so every test points the gateway at this server; that is why tests
        // must not run in parallel.
        PayflowProDefaults.GetwayUrlLive = PayflowProDefaults.GetwayUrlSanbox = new Uri(Client.BaseAddress, "/payflow/api").ToString();
        PayflowProDefaults.PayFlowLink = new Uri(Client.BaseAddress, "/payflow/link").ToString();
        // A constructor cannot await, so it blocks until install is done.
        if (install)
            Client.PostAsync("/Admin/Plugin/Install", null).Wait();
    }

    public async Task<T> ResolveAsync<T>(Func<IServiceProvider, Task<T>> read)
    {
        // The scope is disposed after read returns, so the result must not depend on scoped
        // services.
        using var scope = _factory.Services.CreateScope();
        return await read(scope.ServiceProvider);
    }

    /// <summary>Sends the request and follows the redirects; gives the last address and page</summary>
    public async Task<(Uri Url, string Page)> SendAsync(string url, IDictionary<string, string> form = null)
    {
        var response = await (form == null ? Client.GetAsync(url) : Client.PostAsync(url, new FormUrlEncodedContent(form)));
        var address = new Uri(Client.BaseAddress, url);
        // A relative Location is resolved against the current address; every redirect is then
        // fetched with GET.
        while (response.Headers.Location is { } location)
        {
            address = new Uri(address, location);
            response = await Client.GetAsync(address);
        }

        return (address, await response.Content.ReadAsStringAsync());
    }

    /// <summary>Saves the configuration: these values, over working credentials, the order created before payment, a sale</summary>
    public async Task<string> ConfigureAsync(string query = "", params (string Key, string Value)[] values)
    {
        var form = new Dictionary<string, string>
        {
            ["Partner"] = "PayPal", ["Vendor"] = "melvevo", ["User"] = "melvevo", ["Password"] = "secret",
            ["TransactModeId"] = "2", ["CreateOrderModeId"] = "1", ["AdditionalFee"] = "0"
        };
        // A value given here replaces the default with the same key.
        foreach (var (key, value) in values)
            form[key] = value;
        return (await SendAsync("/Admin/PayflowPro/Configure" + query, form)).Page;
    }

    /// <summary>
    /// Gives an empty string when the pattern does not match.
    /// </summary>
    public static string Find(string page, string pattern) => WebUtility.HtmlDecode(Regex.Match(page, pattern).Groups[1].Value);

    /// <summary>Pays or cancels on the hosted checkout page; gives the address it sends the customer back to</summary>
    public async Task<Uri> OnHostedPageAsync(string checkoutUrl, string action = "pay")
    {
        var page = await Client.GetStringAsync(checkoutUrl);
        var response = await Client.PostAsync(checkoutUrl, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["SECURETOKEN"] = Find(page, "name=\"SECURETOKEN\" value=\"([^\"]*)"),
            ["SECURETOKENID"] = Find(page, "name=\"SECURETOKENID\" value=\"([^\"]*)"),
            ["action"] = action
        }));
        // Null when the page does not redirect.
        return response.Headers.Location;
    }

    /// <summary>Buys a product with the order created before payment: gives the hosted checkout's address</summary>
    public async Task<string> ConfirmOrderAsync()
    {
        await AddToCartAsync(1);
        await Client.GetAsync("/Checkout");
        return (await Client.PostAsync("/Checkout/Confirm", null)).Headers.Location.ToString();
    }

    public Task AddToCartAsync(int productId) => SendAsync("/Home/AddToCart", new Dictionary<string, string> { ["productId"] = productId.ToString() });

    public void Dispose()
    {
        Client.Dispose();
        _factory.Dispose();
    }
}
