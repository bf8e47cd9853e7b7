/*
 * Maps four MVC routes for the plugin. The gateway's return address and its cancel address both go
 * to the ReturnHandler action. The error page path goes to ErrorMessageString, and the admin
 * configuration page goes to the settings controller in the Admin area.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Payments.PayflowPro.Infrastructure;

/// <summary>
/// Represents the plugin's routes
/// </summary>
public class RouteProvider : IRouteProvider
{
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        // The route name comes from PayflowProDefaults, so code that builds the return URL by that
        // name keeps working if the path template changes.
        endpointRouteBuilder.MapControllerRoute(PayflowProDefaults.ReturnUrlRoute, "Plugins/PaymentPayflowPro/ReturnHandler",
            new { controller = "PayflowProPayment", action = "ReturnHandler" });

        //a cancelled payment comes back to the return handler, which reports it unfinished
        endpointRouteBuilder.MapControllerRoute(PayflowProDefaults.CancelUrlRoute, "Plugins/PaymentPayflowPro/CancelOrder/{guid}",
            new { controller = "PayflowProPayment", action = "ReturnHandler" });

        // ErrorPagePath may carry a leading slash, so the template is given without it.
        endpointRouteBuilder.MapControllerRoute("Plugin.Payments.PayflowPro.ErrorMessage", PayflowProDefaults.ErrorPagePath.TrimStart('/'),
            new { controller = "PayflowProPayment", action = "ErrorMessageString" });

        // The area value must match the settings controller's area for this route to reach it.
        endpointRouteBuilder.MapControllerRoute("Plugin.Payments.PayflowPro.Configure", "Admin/PayflowPro/Configure",
            new { controller = "PayflowProPaymentSettings", action = "Configure", area = AreaNames.Admin });
    }
}
