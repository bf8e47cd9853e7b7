// Stand-in for PayPal's Payflow Pro gateway: its name-value API (KEY[length]=value pairs) and its hosted checkout page
// (Payflow Link). It checks the credentials, issues secure tokens and keeps their fields, approves the hosted payment as a
// sale or an authorization, answers capture (D), credit (C) and void (V) against the original PNREF and its amount, and
// answers an inquiry (I) with the original's result, type, amount and USER1.
using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.WebUtilities;

namespace PayflowGateway;

/// <summary>
/// Only checks that PARTNER, VENDOR, USER and PWD are present and not blank, so any values pass;
/// the real Payflow Pro gateway checks them against the merchant account and refuses wrong ones
/// with RESULT 1.
/// </summary>
public class PayflowGateway
{
    private class Transaction
    {
        public string Type { get; init; }
        public decimal Amount { get; init; }
        public string User1 { get; init; }
        public decimal Refunded { get; set; }
        public bool Closed { get; set; }
    }

    private readonly object _lock = new();
    private readonly Dictionary<string, Dictionary<string, string>> _secureTokens = new();
    private readonly Dictionary<string, Transaction> _transactions = new();

    /// <summary>Maps the API at apiPath and the hosted checkout page at linkPath</summary>
    public static void Map(IEndpointRouteBuilder endpoints, string apiPath, string linkPath)
    {
        var gateway = new PayflowGateway();
        endpoints.MapPost(apiPath, gateway.ApiAsync);
        endpoints.MapGet(linkPath, gateway.HostedPage);
        endpoints.MapPost(linkPath, gateway.HostedPaymentAsync);
    }

    private static string NewId(int length) => Guid.NewGuid().ToString("N")[..length].ToUpperInvariant();

    /// <summary>Reads KEY[length]=value pairs, where a length lets the value hold any character, and KEY=value pairs</summary>
    public static Dictionary<string, string> Parse(string data)
    {
        var fields = new Dictionary<string, string>();
        var position = 0;
        while (position < data.Length)
        {
            var equals = data.IndexOf('=', position);
            if (equals < 0)
                break;
            var key = data[position..equals];
            string value;
            var bracket = key.IndexOf('[');
            if (bracket >= 0 && key.EndsWith(']'))
            {
                var length = int.Parse(key[(bracket + 1)..^1], CultureInfo.InvariantCulture);
                key = key[..bracket];
                value = data.Substring(equals + 1, length);
                position = equals + 1 + length + 1;
            }
            else
            {
                var end = data.IndexOf('&', equals);
                value = end < 0 ? data[(equals + 1)..] : data[(equals + 1)..end];
                position = end < 0 ? data.Length : end + 1;
            }
            fields[key.ToUpperInvariant()] = value;
        }

        return fields;
    }

    private static Dictionary<string, string> Answer(int result, string message, params (string Key, string Value)[] values)
    {
        var answer = new Dictionary<string, string> { ["RESULT"] = result.ToString(CultureInfo.InvariantCulture), ["RESPMSG"] = message };
        foreach (var (key, value) in values)
            answer[key] = value;
        return answer;
    }

    private async Task<IResult> ApiAsync(HttpRequest request)
    {
        var data = await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync();
        Dictionary<string, string> answer;
        lock (_lock)
            answer = Process(Parse(data));
        return Results.Text(string.Join("&", answer.Select(pair => $"{pair.Key}={pair.Value}")), "text/namevalue");
    }

    private Dictionary<string, string> Process(Dictionary<string, string> fields)
    {
        var missing = new[] { "PARTNER", "VENDOR", "USER", "PWD" }.FirstOrDefault(key => string.IsNullOrWhiteSpace(fields.GetValueOrDefault(key)));
        if (missing != null)
            return Answer(1, $"User authentication failed: {missing} is missing");

        var type = fields.GetValueOrDefault("TRXTYPE");
        var hasAmount = decimal.TryParse(fields.GetValueOrDefault("AMT"), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount);
        if (fields.ContainsKey("AMT") && (!hasAmount || amount < 0))
            return Answer(4, "Invalid amount");

        //a sale or an authorization with a secure token id asks for the token of the hosted checkout
        if (type is "S" or "A" && fields.TryGetValue("SECURETOKENID", out var secureTokenId))
        {
            if (!hasAmount)
                return Answer(4, "Invalid amount");
            var secureToken = NewId(25);
            // The token is kept until the hosted page posts it back, however long that takes; the
            // real gateway lets a secure token lapse after a limited time.
            _secureTokens[secureToken] = fields;
            return Answer(0, "Approved", ("SECURETOKEN", secureToken), ("SECURETOKENID", secureTokenId));
        }

        if (type is not ("D" or "C" or "V" or "I"))
            return Answer(7, "Field format error: TRXTYPE");

        if (!_transactions.TryGetValue(fields.GetValueOrDefault("ORIGID") ?? string.Empty, out var original))
            return Answer(19, "Original transaction ID not found");

        if (type == "I")
            return Answer(0, "Approved", ("ORIGRESULT", "0"), ("TYPE", original.Type),
                ("AMT", original.Amount.ToString("0.00", CultureInfo.InvariantCulture)), ("USER1", original.User1));

        switch (type)
        {
            case "D" when original.Type != "A" || original.Closed:
                return Answer(111, "Capture error: the authorization is captured or voided");
            case "D" when hasAmount && amount > original.Amount:
                return Answer(4, "Invalid amount: more than the authorization");
            case "C" when original.Type is not ("S" or "D") || original.Closed:
                return Answer(105, "Credit error: the original transaction is not a captured payment");
            case "C" when !hasAmount || amount > original.Amount - original.Refunded:
                return Answer(105, "Credit error: the amount exceeds what is left to refund");
            case "V" when original.Closed || original.Refunded > 0:
                return Answer(108, "Void error: the transaction is captured, refunded or voided");
        }

        if (type == "C")
            original.Refunded += amount;
        else
            original.Closed = true;

        return Approve(type, type == "V" || !hasAmount ? original.Amount : amount);
    }

    private Dictionary<string, string> Approve(string type, decimal amount, string user1 = null)
    {
        var pnref = NewId(12);
        _transactions[pnref] = new Transaction { Type = type, Amount = amount, User1 = user1 };
        return Answer(0, "Approved", ("PNREF", pnref), ("AUTHCODE", NewId(6)));
    }

    private Dictionary<string, string> FindSecureToken(string secureToken, string secureTokenId)
    {
        lock (_lock)
            return _secureTokens.GetValueOrDefault(secureToken ?? string.Empty) is { } fields && fields["SECURETOKENID"] == secureTokenId ? fields : null;
    }

    /// <summary>The hosted checkout: the amount, and a Pay and a Cancel button</summary>
    private IResult HostedPage(string SECURETOKEN, string SECURETOKENID)
    {
        var fields = FindSecureToken(SECURETOKEN, SECURETOKENID);
        if (fields == null)
            return Results.BadRequest("Secure token is invalid or has expired");

        return Results.Content($"""
            <!DOCTYPE html>
            <html><body>
            <h1>PayPal Payflow Pro (stand-in)</h1>
            <p>Amount: {WebUtility.HtmlEncode(fields["AMT"])} {WebUtility.HtmlEncode(fields.GetValueOrDefault("CURRENCY"))}</p>
            <form method="post" target="_top">
            <input type="hidden" name="SECURETOKEN" value="{SECURETOKEN}" />
            <input type="hidden" name="SECURETOKENID" value="{WebUtility.HtmlEncode(SECURETOKENID)}" />
            <button type="submit" name="action" value="pay">Pay</button>
            <button type="submit" name="action" value="cancel">Cancel</button>
            </form>
            </body></html>
            """, "text/html");
    }

    /// <summary>Pays or cancels on the hosted checkout, and sends the customer back to the store</summary>
    private async Task<IResult> HostedPaymentAsync(HttpRequest request)
    {
        var form = await request.ReadFormAsync();
        var fields = FindSecureToken(form["SECURETOKEN"], form["SECURETOKENID"]);
        if (fields == null)
            return Results.BadRequest("Secure token is invalid or has expired");

        Dictionary<string, string> answer;
        lock (_lock)
        {
            _secureTokens.Remove(form["SECURETOKEN"]);
            if (form["action"] != "pay")
                return Results.Redirect(fields["CANCELURL"]);
            answer = Approve(fields["TRXTYPE"], decimal.Parse(fields["AMT"], CultureInfo.InvariantCulture), fields.GetValueOrDefault("USER1"));
        }

        answer["TYPE"] = fields["TRXTYPE"];
        answer["AMT"] = fields["AMT"];
        if (fields.TryGetValue("USER1", out var user1))
            answer["USER1"] = user1;
        return Results.Redirect(QueryHelpers.AddQueryString(fields["RETURNURL"], answer));
    }
}
