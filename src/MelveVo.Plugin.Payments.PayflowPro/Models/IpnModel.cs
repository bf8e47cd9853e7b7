namespace MelveVo.Plugin.Payments.PayflowPro.Models;

/// <summary>
/// Represents the return from the gateway; the handler reads its fields from the query
/// </summary>
public class IpnModel
{
}
