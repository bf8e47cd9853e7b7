/*
 * Builds a name/value request for the Payflow Pro gateway, posts it to the sandbox or live URL,
 * and parses the reply into a PayflowProResponce. PayflowProCallAsync puts the credential fields
 * from settings first, then appends the caller's fields. It strips diacritics from the values,
 * writes each pair with its value length in brackets, and splits the reply on & and =. A RESULT
 * other than 0 becomes error text built from RESPMSG and GETAVSADDR, while 0 yields the secure
 * token pair. Exceptions end up as Error, and a debug log with the password masked is written only
 * when showDebugInfo is set.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayflowPro.Domain;

namespace MelveVo.Plugin.Payments.PayflowPro.Helpers;

public class PayflowProHelper
{
    /// <summary>
    /// Get gateway URL
    /// </summary>
    /// <param name="isSandbox">Whether to use the sandbox (for testing)</param>
    /// <returns>Gateway URL</returns>
    public static string GetGetwayUrl(bool isSandbox)
    {
        // False selects the live URL and true selects the sandbox URL.
        return !isSandbox ? PayflowProDefaults.GetwayUrlLive : PayflowProDefaults.GetwayUrlSanbox;
    }

    /// <summary>
    /// Create Payflow Pro Name Value Collection
    /// </summary>
    /// <param name="payflowProSettings">payflowPro Settings</param>
    /// <returns>Name Value Collection</returns>
    public static NameValueCollection CreatePayflowProNameValueCollection(PayflowProSettings payflowProSettings)
    {
        // The credential keys come first and the caller's fields follow, and the body is written
        // in this key order. If a caller passes one of these keys again, NameValueCollection.Add
        // appends its value to the existing entry as a comma-joined list rather than replacing it.
        return new NameValueCollection
        {
            {"PARTNER",payflowProSettings.Partner },
            {"VENDOR", payflowProSettings.Vendor },
            {"USER", payflowProSettings.User },
            {"PWD", payflowProSettings.Password },
        };
    }

    /// <summary>
    /// Validate the server side certificate.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="certifcate">The certificate.</param>
    /// <param name="chain">The chain.</param>
    /// <param name="error">The error.</param>
    /// <returns>True if the certificate has no policy errors</returns>
    protected static bool ValidateServerCertificate(object sender, X509Certificate certifcate, X509Chain chain, SslPolicyErrors error)
    {
        // This matches the RemoteCertificateValidationCallback shape. It accepts the certificate
        // only when the TLS handshake reported no policy errors.
        return error == SslPolicyErrors.None;
    }

    /// <summary>
    /// Payflow Pro Call
    /// </summary>
    /// <param name="nameofmethod">name of method</param>
    /// <param name="requestArraySmall">Request Array Small</param>
    /// <param name="payflowProSettings">Payflow Pro Settings</param>
    /// <returns></returns>
    public static async Task<PayflowProResponce> PayflowProCallAsync(string nameofmethod, NameValueCollection requestArraySmall, PayflowProSettings payflowProSettings)
    {
        // The response object is created up front so that every path, including the exception
        // handlers, returns it with whatever fields were filled.
        var payflowProResponce = new PayflowProResponce();
        // The logger gets the debug flag, but the only write at the end is also guarded by that
        // flag.
        var logger = new ZENDATRALogger.ZENDATRALogger(payflowProSettings.showDebugInfo);
        StringBuilder logVariable = new StringBuilder();

        var nameValueCollection = CreatePayflowProNameValueCollection(payflowProSettings);
        nameValueCollection.Add(requestArraySmall);

        #region Form urlEncoded string
        string data = string.Empty;
        string logData = string.Empty;
        // Null or whitespace values are skipped, so their keys never reach the gateway. Each kept
        // pair is written as KEY[n]=value, where n is the value's character count after diacritic
        // removal. For example, USER "josé" becomes "jose" and is sent as USER[4]=jose.
        foreach (string key in nameValueCollection)
        {
            string value = nameValueCollection[key];
            if (!string.IsNullOrWhiteSpace(value))
            {
                //Converting character with diacritical marks to the basic character
                value = RemoveDiacritics(value);
                if (data.Length > 0)
                {
                    data += "&";
                    logData += "&";
                }
                data += key + "[" + value.Length.ToString() + "]=" + value;
                // logData is the same string as data except that the PWD value is replaced by
                // asterisks.
                logData += key + "[" + value.Length.ToString() + "]=" + (key == "PWD" ? "*****" : value);
            }
        }
        #endregion

        try
        {
            string gatewayUrl = PayflowProHelper.GetGetwayUrl(payflowProSettings.UseSandbox);
            // The endpoint and the request fields are stored before sending, so they are present
            // on the response even when the call fails.
            payflowProResponce.UrlEndpoint = gatewayUrl;
            payflowProResponce.RequestValueCollection = nameValueCollection;


            if (payflowProSettings.showDebugInfo)
            {
                logVariable.AppendLine($"=============== Name of method: {nameofmethod} UrlEndpoint: {gatewayUrl} ===============");
                logVariable.AppendLine($"Request sting >>>>: {logData}");
                logVariable.AppendLine($"Request List Values:");
                foreach (string key in nameValueCollection)
                {
                    logVariable.AppendLine($"           Param name: [{key}] Value: [{(key == "PWD" ? "*****" : nameValueCollection[key])}]");
                }
            }

            var HttpWReq = (HttpWebRequest)WebRequest.Create(gatewayUrl);
            HttpWReq.Method = "POST";
            // ContentLength is the UTF-8 byte count of the body, which matches the StreamWriter's
            // default UTF-8 encoding. Non-ASCII characters left after diacritic removal count as
            // several bytes.
            HttpWReq.ContentLength = Encoding.UTF8.GetByteCount(data);
            HttpWReq.ContentType = "text/namevalue";

            // Disposing the writer closes the request stream, which completes the body before the
            // response is requested.
            using (StreamWriter streamWriter = new StreamWriter(await HttpWReq.GetRequestStreamAsync()))
            {
                await streamWriter.WriteAsync(data);
            }

            // Get the response from PayPal
            var HttpWResp = (HttpWebResponse)HttpWReq.GetResponse();
            // Responses from PayPal are just x-www-form-urlencoded name-value pairs.
            // This means we need to parse out the values to see the results.

            string responseData;
            using (StreamReader streamReader = new StreamReader(HttpWResp.GetResponseStream()))
            {
                responseData = await streamReader.ReadToEndAsync();
            }

            if (payflowProSettings.showDebugInfo)
                logVariable.AppendLine($"Responce string >>>>: {responseData}");

            NameValueCollection responseNameValueCollections = new NameValueCollection();
            // Each &-separated piece is split on =, and its first two parts become the key and the
            // value.
            var subResponse = responseData.Split('&');
            foreach (string pair in subResponse)
            {
                var splitSubResponse = pair.Split('=');
                responseNameValueCollections.Add(splitSubResponse[0], splitSubResponse[1]);
            }

            if (payflowProSettings.showDebugInfo)
            {
                logVariable.AppendLine($"Request List Values:");
                foreach (string key in responseNameValueCollections)
                {
                    logVariable.AppendLine($"           Param name: [{key}] Value: [{responseNameValueCollections[key]}]");
                }
            }


            #region Response Values
            //RESULT = Not 0
            //RESPMSG = Any result other than Approved and Created.
            if (responseNameValueCollections["RESULT"] != "0")
            {
                // A missing RESULT key reads as null, which is not "0", so it also lands here. The
                // parts of Error are joined with ", ". For example, RESULT 12 with RESPMSG
                // "Declined" gives "Result: 12, Response message: Declined, ".
                payflowProResponce.Error = $"Result: {responseNameValueCollections["RESULT"]}, ";
                // Get Message in RESPMSG which is always present in a failed transaction
                var _respmsg = responseNameValueCollections["RESPMSG"] ?? "";
                if (!string.IsNullOrWhiteSpace(_respmsg))
                {
                    // Contains and Replace are ordinal and case-sensitive, so "Address" is
                    // expanded to "Payment Card Billing Address" but "address" is left unchanged.
                    if (_respmsg.Contains("Address"))
                    {
                        _respmsg = _respmsg.Replace("Address", "Payment Card Billing Address");
                    }
                    payflowProResponce.Error += $"Response message: {_respmsg }, ";
                }

                // Address verification service (AVS) information
                var _getAVSaddr = responseNameValueCollections["GETAVSADDR"] ?? "";
                // The AVS text is appended under the same "Response message:" label, and only when
                // it is present.
                if (!string.IsNullOrWhiteSpace(_getAVSaddr))
                {
                    if (_getAVSaddr.Contains("Address"))
                    {
                        _getAVSaddr = _getAVSaddr.Replace("Address", "Payment Card Billing Address");
                    }
                    payflowProResponce.Error += $"Response message: {_getAVSaddr}, ";
                }

                if (payflowProSettings.showDebugInfo)
                {
                    logVariable.AppendLine($"Result Error >>>> {payflowProResponce.Error}");
                }

            }
            else // Successful Transaction
            {
                // Only the secure token and its id are copied out. If either key is absent, the
                // matching field is null.
                payflowProResponce.SECURETOKEN = responseNameValueCollections["SECURETOKEN"];
                payflowProResponce.SECURETOKENID = responseNameValueCollections["SECURETOKENID"];
                if (payflowProSettings.showDebugInfo)
                {
                    logVariable.AppendLine($"        SECURETOKEN: {payflowProResponce.SECURETOKEN}, SECURETOKENID: {payflowProResponce.SECURETOKENID}");
                }
            }

            // The full parsed reply is stored after both branches. It is not set if anything
            // earlier in the try threw.
            payflowProResponce.ResponseValueCollection = responseNameValueCollections;
            #endregion
        }
        catch (WebException webex)
        {
            // The exception message is the first Error value. It is replaced by the error response
            // body when the server returned one. If reading that body throws, the inner catch
            // overwrites Error with that exception's message.
            payflowProResponce.Error = webex.Message;
            logVariable.AppendLine($"  Web Exception Error: {webex.Message} ");
            try
            {
                var webResponse = (HttpWebResponse)webex.Response;
                if (webResponse != null)
                {
                    using (StreamReader readStream = new StreamReader(webResponse.GetResponseStream()))
                    {
                        payflowProResponce.Error = await readStream.ReadToEndAsync();
                        logVariable.AppendLine($"Result Error >>>> {payflowProResponce.Error}");
                    }
                }
                else
                {
                    logVariable.AppendLine("Web Exception Error: the response is empty");
                }
            }
            catch (System.Exception ex)
            {
                payflowProResponce.Error = ex.Message;
                logVariable.AppendLine($"Catch Exception Error: {ex.Message} ");
            }

        }
        catch (System.Exception ex)
        {
            // Exceptions from building, sending or parsing are not rethrown. The caller sees them
            // only through Error.
            payflowProResponce.Error = ex.Message;
            logVariable.AppendLine($"    Catch Exception Error: {ex.Message} ");
        }

        // Text is added to logVariable in the catch blocks whatever the flag is, but nothing is
        // written unless showDebugInfo is true.
        if (payflowProSettings.showDebugInfo)
            await logger.LogMessageAsync(logVariable.ToString());

        return payflowProResponce;
    }

    /// <summary>
    /// Cleans input string of any diacritics/diacritical marks / accent marks.
    /// </summary>
    /// <param name="input">String containing diacritics</param>
    /// <returns>String without diacritics/diacritical marks / accent marks.</returns>
    private static string RemoveDiacritics(string input)
    {
        // normalize to take apart characters with e.g. characters split into multiple characters by ^ and `
        string normalized = input.Normalize(NormalizationForm.FormD);

        // FormD splits a letter such as é into e plus a combining mark. Marks of category
        // NonSpacingMark are dropped and the rest is recomposed with FormC, so é becomes e.
        // Characters with no decomposition pass through unchanged.
        StringBuilder sb = new StringBuilder();

        // Enumerating runes keeps surrogate pairs together, so characters outside the basic plane
        // are copied whole and are never split.
        foreach (System.Text.Rune decodedNormalizedChar in normalized.EnumerateRunes())
        {
            // only add non-diacritic/diacriticals/accent chars
            if (System.Text.Rune.GetUnicodeCategory(decodedNormalizedChar) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(decodedNormalizedChar);
        }

        // ensure string is back in its normalized composite form
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
