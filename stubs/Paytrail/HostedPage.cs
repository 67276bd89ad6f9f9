// Stand-in for the Paytrail payments API (not its code): the hosted payment page and the provider form targets.
using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;

namespace Paytrail.StandIn;

public static partial class PaytrailStandIn
{
    /// <summary>
    /// <c>/pay/{transactionId}</c> (the payment's href) and <c>/pay/{transactionId}/{providerId}</c> (a provider's form
    /// target). Without <c>action</c> it shows the page; <c>action</c> = pay, cancel or pending (query or form) settles the
    /// payment, sends the browser to the shop's redirect URL with signed checkout-* values and calls the callback URLs.
    /// Form values posted from a provider's <c>parameters</c> carry a signature, which must match.
    /// </summary>
    private static async Task HostedPageAsync(HttpContext http)
    {
        var state = http.RequestServices.GetRequiredService<PaytrailStandInState>();
        var transactionId = http.Request.RouteValues["transactionId"]?.ToString();
        var providerId = http.Request.RouteValues["providerId"]?.ToString();

        var payment = state.Locked(payments => payments.FirstOrDefault(p => p.TransactionId == transactionId));
        if (payment == null)
        {
            await PageAsync(http, StatusCodes.Status404NotFound, "Unknown payment", "<p>No payment has this id.</p>");
            return;
        }

        var fixedProvider = providerId == null ? null : ProviderCatalogue.Find(providerId);
        if (providerId != null && (fixedProvider == null || !fixedProvider.Accepts(payment.Amount)))
        {
            await PageAsync(http, StatusCodes.Status404NotFound, "Unknown payment method", "<p>This payment method is not offered for this payment.</p>");
            return;
        }

        var values = new Dictionary<string, StringValues>(http.Request.Query, StringComparer.OrdinalIgnoreCase);
        if (HttpMethods.IsPost(http.Request.Method) && http.Request.HasFormContentType)
            foreach (var field in await http.Request.ReadFormAsync())
                values[field.Key] = field.Value;

        string Value(string name) => values.TryGetValue(name, out var value) ? value.ToString() : "";

        var secret = state.Merchants.GetValueOrDefault(payment.Account) ?? "";
        if (values.ContainsKey("signature"))
        {
            var algorithm = Value("checkout-algorithm");
            var signed = values.Select(v => new KeyValuePair<string, string>(v.Key, v.Value.ToString()));
            if (!PaytrailHmac.IsSupportedAlgorithm(algorithm)
                || Value("checkout-transaction-id") != payment.TransactionId
                || !PaytrailHmac.Matches(PaytrailHmac.Compute(signed, "", secret, algorithm.ToLowerInvariant()), Value("signature")))
            {
                await PageAsync(http, StatusCodes.Status400BadRequest, "Invalid request", "<p>The payment parameters are not signed correctly.</p>");
                return;
            }
        }

        var offered = ProviderCatalogue.Providers.Where(p => p.Accepts(payment.Amount)).ToList();
        var action = Value("action").Trim().ToLowerInvariant();
        if (action.Length == 0)
        {
            await PageAsync(http, StatusCodes.Status200OK, "Payment", PaymentForm(payment, fixedProvider, offered));
            return;
        }

        var chosen = fixedProvider ?? (Value("provider").Length > 0 ? ProviderCatalogue.Find(Value("provider")) : null);
        if (action is not ("pay" or "cancel" or "pending") || (Value("provider").Length > 0 && (chosen == null || !offered.Contains(chosen))))
        {
            await PageAsync(http, StatusCodes.Status400BadRequest, "Invalid request", "<p>Unknown action or payment method.</p>");
            return;
        }

        // Only an open payment (new or pending) changes; a settled one just sends the customer back again.
        // Paying without a chosen method keeps the one chosen before, else takes the first offered.
        var (changed, status, provider) = state.Locked(_ =>
        {
            if (payment.Status is not ("new" or "pending"))
                return (false, payment.Status, payment.Provider);
            // Only ok, fail and pending come out of here; the real service also has a delayed
            // status, which this page never sets.
            payment.Status = action switch { "pay" => "ok", "cancel" => "fail", _ => "pending" };
            payment.Provider = chosen?.Id ?? payment.Provider ?? (action == "cancel" ? null : offered[0].Id);
            if (payment.Status == "ok")
                payment.PaidAt = DateTime.UtcNow;
            return (true, payment.Status, payment.Provider);
        });

        var query = SignedValues(payment, secret, status, provider);
        var success = status != "fail";

        if (changed && payment.CallbackSuccessUrl != null && payment.CallbackCancelUrl != null)
        {
            var callbackUrl = QueryHelpers.AddQueryString(success ? payment.CallbackSuccessUrl : payment.CallbackCancelUrl, query);
            // The shop's callbackDelay is cut to the configured maximum, so callbacks can arrive
            // sooner than the real service would send them.
            ScheduleCallback(http, Math.Min(payment.CallbackDelay, state.MaxCallbackDelaySeconds), () => callbackUrl);
        }

        http.Response.Redirect(QueryHelpers.AddQueryString(success ? payment.SuccessUrl : payment.CancelUrl, query));
    }

    private static string PaymentForm(Payment payment, Provider? fixedProvider, List<Provider> offered)
    {
        var html = new StringBuilder();
        html.Append(CultureInfo.InvariantCulture, $"<p>Amount: <b>{payment.Amount / 100}.{payment.Amount % 100:00} {Encode(payment.Currency)}</b><br>")
            .Append(CultureInfo.InvariantCulture, $"Reference: {Encode(payment.Reference)}<br>Stamp: {Encode(payment.Stamp)}<br>")
            .Append(CultureInfo.InvariantCulture, $"Status: <b id=\"status\">{Encode(payment.Status)}</b></p>")
            .Append("<form method=\"post\">");

        if (fixedProvider != null)
            html.Append(CultureInfo.InvariantCulture, $"<p>Payment method: {Encode(fixedProvider.Name)}</p>");
        else
        {
            foreach (var group in ProviderCatalogue.Groups.Where(g => offered.Any(p => p.Group == g.Id)))
            {
                html.Append(CultureInfo.InvariantCulture, $"<fieldset><legend>{Encode(group.Name(payment.Language))}</legend>");
                foreach (var provider in offered.Where(p => p.Group == group.Id))
                    html.Append(CultureInfo.InvariantCulture,
                        $"<label><input type=\"radio\" name=\"provider\" value=\"{provider.Id}\"{(provider == offered[0] ? " checked" : "")}> {Encode(provider.Name)}</label> ");
                html.Append("</fieldset>");
            }
        }

        if (payment.Status is not ("new" or "pending"))
            html.Append(CultureInfo.InvariantCulture, $"<p>This payment is settled ({Encode(payment.Status)}); any button returns to the shop.</p>");

        return html.Append("<p><button name=\"action\" value=\"pay\">Pay</button> ")
            .Append("<button name=\"action\" value=\"cancel\">Cancel</button> ")
            .Append("<button name=\"action\" value=\"pending\">Leave pending</button></p></form>")
            .ToString();
    }

    private static async Task PageAsync(HttpContext http, int status, string title, string body)
    {
        http.Response.StatusCode = status;
        http.Response.ContentType = "text/html; charset=utf-8";
        await http.Response.WriteAsync(
            $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{Encode(title)} - Paytrail stand-in</title></head>" +
            $"<body><h1>{Encode(title)}</h1>{body}<p><small>Paytrail stand-in (test payments only)</small></p></body></html>", Encoding.UTF8);
    }

    private static string Encode(string? text) => WebUtility.HtmlEncode(text ?? "");

    /// <summary>A plain SVG badge for a provider key or a group id.</summary>
    private static IResult Icon(string key)
    {
        var label = ProviderCatalogue.Providers.FirstOrDefault(p => p.Key == key)?.Name
                    ?? ProviderCatalogue.Groups.FirstOrDefault(g => g.Id == key)?.NameEn;
        if (label == null)
            return Results.NotFound();

        var svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"120\" height=\"48\" viewBox=\"0 0 120 48\">" +
                  "<rect width=\"120\" height=\"48\" rx=\"6\" fill=\"#f2f2f2\" stroke=\"#888\"/>" +
                  $"<text x=\"60\" y=\"29\" font-family=\"sans-serif\" font-size=\"12\" text-anchor=\"middle\">{Encode(label)}</text></svg>";
        return Results.Text(svg, "image/svg+xml", Encoding.UTF8);
    }

    private static IResult Terms()
        => Results.Content("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Payment service terms</title></head>" +
                           "<body><h1>Payment service terms</h1><p>Test payments of the Paytrail stand-in; no money moves.</p></body></html>",
            "text/html; charset=utf-8");
}
