using System.Collections.Specialized;
using System.Text;

namespace MelveVo.Plugin.Payments.PayflowPro.Domain;

/// <summary>
/// Represents a call to the Payflow Pro gateway and its answer
/// </summary>
public class PayflowProResponce
{
    public string Error { get; set; }

    public string SECURETOKEN { get; set; }

    public string SECURETOKENID { get; set; }

    public string UrlEndpoint { get; set; }

    public NameValueCollection RequestValueCollection { get; set; } = new();

    public NameValueCollection ResponseValueCollection { get; set; } = new();

    public override string ToString() => ToString(string.Empty);

    /// <summary>
    /// Describes the call, each line after the indent; the password is never shown
    /// </summary>
    public string ToString(string indent)
    {
        static string Values(NameValueCollection values) =>
            string.Join(", ", values.AllKeys.Select(key => $"{key}={(key == "PWD" ? "*****" : values[key])}"));

        var result = new StringBuilder();
        result.AppendLine($"{indent}Payflow Pro: {UrlEndpoint}");
        if (!string.IsNullOrWhiteSpace(Error))
            result.AppendLine($"{indent}Error: {Error}");
        result.AppendLine($"{indent}Request: {Values(RequestValueCollection)}");
        result.AppendLine($"{indent}Response: {Values(ResponseValueCollection)}");
        return result.ToString();
    }
}
