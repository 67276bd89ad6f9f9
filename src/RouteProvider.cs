/*
 * Registers the plugin's endpoints, each routed to the PaytrailPayment controller with a route
 * name and URL taken from PaytrailDefaults. The callback and refund callback routes use their URLs
 * as given, while the redirect, start payment and return routes are prefixed with the language
 * route pattern. Success and cancel variants share one action and differ only in the result route
 * value passed to it.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Payments.PaytrailPayment;

public class RouteProvider : BaseRouteProvider, IRouteProvider
{
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        // Computed once and reused as the prefix for the last four routes.
        var pattern = GetLanguageRoutePattern();

        // No language prefix here, so these callback routes match only the bare paths from
        // PaytrailDefaults.
        endpointRouteBuilder.MapControllerRoute(PaytrailDefaults.CallbackSuccessRoute,
            PaytrailDefaults.CallbackSuccessUrl,
            new { controller = "PaytrailPayment", action = "Callback", result = "success" });

        endpointRouteBuilder.MapControllerRoute(PaytrailDefaults.CallbackCancelRoute,
            PaytrailDefaults.CallbackCancelUrl,
            new { controller = "PaytrailPayment", action = "Callback", result = "cancel" });

        endpointRouteBuilder.MapControllerRoute(PaytrailDefaults.RefundCallbackSuccessRoute,
            PaytrailDefaults.RefundCallbackSuccessUrl,
            new { controller = "PaytrailPayment", action = "RefundCallback", result = "success" });

        endpointRouteBuilder.MapControllerRoute(PaytrailDefaults.RefundCallbackCancelRoute,
            PaytrailDefaults.RefundCallbackCancelUrl,
            new { controller = "PaytrailPayment", action = "RefundCallback", result = "cancel" });

        endpointRouteBuilder.MapControllerRoute(PaytrailDefaults.RedirectHandlerRoute,
             pattern + PaytrailDefaults.RedirectHandlerUrl,
             new { controller = "PaytrailPayment", action = "RedirectHandler" });

        endpointRouteBuilder.MapControllerRoute(PaytrailDefaults.StartPaymentRoute,
            pattern + PaytrailDefaults.StartPaymentUrl,
            new { controller = "PaytrailPayment", action = "StartPayment" });

        endpointRouteBuilder.MapControllerRoute(PaytrailDefaults.ReturnSuccessRoute,
            pattern + PaytrailDefaults.ReturnSuccessUrl,
            new { controller = "PaytrailPayment", action = "ReturnHandler", result = "success" });

        endpointRouteBuilder.MapControllerRoute(PaytrailDefaults.ReturnCancelRoute,
            pattern + PaytrailDefaults.ReturnCancelUrl,
            new { controller = "PaytrailPayment", action = "ReturnHandler", result = "cancel" });
    }

    /// <summary>
    /// A negative value places this provider after providers with a higher priority when they are
    /// ordered by it.
    /// </summary>
    public int Priority => -100;
}
