namespace MelveVo.Plugin.Payments.PayflowPro.Models;

/// <summary>
/// Represents the warnings shown on the payment info and error pages
/// </summary>
public class ErrorMessageModel
{
    public IList<string> Warnings { get; set; } = new List<string>();
}
