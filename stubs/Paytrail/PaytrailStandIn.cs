// Stand-in for the Paytrail payments API (not its code): the signed merchant API (providers, payments, refunds).
using System.Globalization;
using System.Net.Mail;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.WebUtilities;

namespace Paytrail.StandIn;

/// <summary>
/// The stand-in as a unit a host or a test can mount: <see cref="AddServices"/> then <see cref="MapEndpoints"/>.
/// Outgoing callbacks use the named HTTP client <see cref="CallbackClient"/>.
/// </summary>
public static partial class PaytrailStandIn
{
    public const string CallbackClient = "paytrail-callbacks";

    private const long MaxAmount = 99999999;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static void AddServices(IServiceCollection services, IConfiguration config)
    {
        // Payments and refunds are kept only in this singleton's memory, so they are gone when the
        // host stops, unlike in the real service.
        services.AddSingleton(new PaytrailStandInState(config));
        services.AddHttpClient(CallbackClient, client => client.Timeout = TimeSpan.FromSeconds(30));
    }

    public static void MapEndpoints(IEndpointRouteBuilder app)
    {
        app.MapGet("/merchants/payment-providers", context => ApiAsync(context, ListProviders));
        app.MapGet("/merchants/grouped-payment-providers", context => ApiAsync(context, ListGroupedProviders));
        app.MapPost("/payments", context => ApiAsync(context, CreatePayment));
        app.MapGet("/payments/{transactionId}", context => ApiAsync(context, GetPayment));
        app.MapPost("/payments/{transactionId}/refund", context => ApiAsync(context, CreateRefund));
        app.MapMethods("/pay/{transactionId}/{providerId?}", ["GET", "POST"], HostedPageAsync);
        app.MapGet("/icons/{key}.svg", Icon);
        app.MapGet("/terms", Terms);
    }

    #region Signed API pipeline

    private sealed record ApiCall(HttpContext Http, PaytrailStandInState State, string Account, string Secret, string Algorithm, string Body)
    {
        public string BaseUrl => PublicBaseUrl(Http);
    }

    private sealed record ApiResult(int Status, object Body, string? TransactionId = null);

    private static ApiResult Error(int status, string message, List<string>? meta = null)
        => new(status, meta is { Count: > 0 } ? new { status = "error", message, meta } : new { status = "error", message });

    /// <summary>
    /// Verifies the request signature (checkout-* headers + exact body), runs the handler and writes its answer;
    /// a 2xx answer is signed over the response checkout-* headers and the exact body.
    /// </summary>
    private static async Task ApiAsync(HttpContext http, Func<ApiCall, ApiResult> handler)
    {
        var state = http.RequestServices.GetRequiredService<PaytrailStandInState>();
        http.Response.Headers["request-id"] = Guid.NewGuid().ToString();

        string body;
        using (var reader = new StreamReader(http.Request.Body, new UTF8Encoding(false)))
            body = await reader.ReadToEndAsync();

        string? Header(string name) => http.Request.Headers.TryGetValue(name, out var value) ? value.ToString() : null;

        var account = Header("checkout-account");
        var algorithm = Header("checkout-algorithm")?.Trim().ToLowerInvariant();
        string? failure = null;
        var secret = account != null && state.Merchants.TryGetValue(account, out var known) ? known : null;
        if (secret == null)
            failure = "Merchant account (checkout-account) is missing or unknown";
        else if (!PaytrailHmac.IsSupportedAlgorithm(algorithm))
            failure = "Unsupported or missing checkout-algorithm";
        else if (!string.Equals(Header("checkout-method"), http.Request.Method, StringComparison.OrdinalIgnoreCase))
            failure = "checkout-method does not match the request method";
        else if (string.IsNullOrEmpty(Header("checkout-nonce")) || string.IsNullOrEmpty(Header("checkout-timestamp")))
            failure = "checkout-nonce and checkout-timestamp are required";
        else
        {
            var headers = http.Request.Headers.Select(h => new KeyValuePair<string, string>(h.Key, h.Value.ToString()));
            if (!PaytrailHmac.Matches(PaytrailHmac.Compute(headers, body, secret!, algorithm!), Header("signature")))
                failure = "Signature does not match";
        }

        if (failure != null)
        {
            await WriteAsync(http, Error(StatusCodes.Status401Unauthorized, failure), null);
            return;
        }

        ApiResult result;
        try
        {
            result = handler(new ApiCall(http, state, account!, secret!, algorithm!, body));
        }
        catch (JsonException exception)
        {
            result = Error(StatusCodes.Status400BadRequest, "Request body is not valid JSON: " + exception.Message);
        }

        await WriteAsync(http, result, result.Status is >= 200 and < 300 ? (account!, secret!, algorithm!) : null);
    }

    private static async Task WriteAsync(HttpContext http, ApiResult result, (string Account, string Secret, string Algorithm)? signer)
    {
        var json = JsonSerializer.Serialize(result.Body, Json);
        if (signer is { } key)
        {
            var (account, secret, algorithm) = key;
            var headers = new List<KeyValuePair<string, string>>
            {
                new("checkout-account", account),
                new("checkout-algorithm", algorithm),
                new("checkout-nonce", Guid.NewGuid().ToString("N")),
                new("checkout-timestamp", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture))
            };
            if (result.TransactionId != null)
                headers.Add(new("checkout-transaction-id", result.TransactionId));
            foreach (var header in headers)
                http.Response.Headers[header.Key] = header.Value;
            http.Response.Headers["signature"] = PaytrailHmac.Compute(headers, json, secret, algorithm);
        }

        http.Response.StatusCode = result.Status;
        http.Response.ContentType = "application/json; charset=utf-8";
        await http.Response.WriteAsync(json, Encoding.UTF8);
    }

    private static string PublicBaseUrl(HttpContext http)
        => $"{http.Request.Scheme}://{http.Request.Host}{http.Request.PathBase}";

    #endregion

    #region Providers

    /// <summary>
    /// Only the amount query value is read; the groups filter that the real listing accepts is
    /// ignored, so every provider that accepts the amount is returned.
    /// </summary>
    private static ApiResult ListProviders(ApiCall call)
    {
        if (!TryReadAmount(call.Http, out var amount))
            return Error(StatusCodes.Status400BadRequest, "amount must be a positive integer (cents)");

        return new(StatusCodes.Status200OK, ProvidersFor(amount).Select(p => ProviderJson(p, call.BaseUrl)).ToList());
    }

    private static ApiResult ListGroupedProviders(ApiCall call)
    {
        if (!TryReadAmount(call.Http, out var amount))
            return Error(StatusCodes.Status400BadRequest, "amount must be a positive integer (cents)");

        var language = ProviderCatalogue.Language(call.Http.Request.Query["language"].ToString());
        var providers = ProvidersFor(amount).ToList();
        return new(StatusCodes.Status200OK, new
        {
            terms = ProviderCatalogue.Terms(language, call.BaseUrl),
            groups = GroupsJson(providers, language, call.BaseUrl, p => ProviderJson(p, call.BaseUrl)),
            providers = providers.Select(p => ProviderJson(p, call.BaseUrl)).ToList()
        });
    }

    private static bool TryReadAmount(HttpContext http, out long? amount)
    {
        amount = null;
        var text = http.Request.Query["amount"].ToString();
        if (text.Length == 0)
            return true;
        if (!long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value <= 0)
            return false;
        amount = value;
        return true;
    }

    private static IEnumerable<Provider> ProvidersFor(long? amount)
        => ProviderCatalogue.Providers.Where(p => p.Accepts(amount));

    private static Dictionary<string, object> ProviderJson(Provider provider, string baseUrl) => new()
    {
        ["id"] = provider.Id,
        ["name"] = provider.Name,
        ["group"] = provider.Group,
        ["icon"] = $"{baseUrl}/icons/{provider.Key}.svg",
        ["svg"] = $"{baseUrl}/icons/{provider.Key}.svg"
    };

    private static List<object> GroupsJson(List<Provider> providers, string language, string baseUrl, Func<Provider, object> toJson)
        => ProviderCatalogue.Groups
            .Where(g => providers.Any(p => p.Group == g.Id))
            .Select(g => (object)new
            {
                id = g.Id,
                name = g.Name(language),
                icon = $"{baseUrl}/icons/{g.Id}.svg",
                svg = $"{baseUrl}/icons/{g.Id}.svg",
                providers = providers.Where(p => p.Group == g.Id).Select(toJson).ToList()
            })
            .ToList();

    #endregion

    #region Payments

    private static ApiResult CreatePayment(ApiCall call)
    {
        var request = JsonSerializer.Deserialize<CreatePaymentRequest>(call.Body, Json);
        if (request == null)
            return Error(StatusCodes.Status400BadRequest, "Request body is missing");

        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(request.Stamp) || request.Stamp.Length > 200)
            errors.Add("stamp is required (at most 200 characters)");
        if (string.IsNullOrWhiteSpace(request.Reference) || request.Reference.Length > 200)
            errors.Add("reference is required (at most 200 characters)");
        if (request.Amount is not > 0 || request.Amount > MaxAmount)
            errors.Add($"amount must be between 1 and {MaxAmount} cents");
        if (request.Currency != "EUR")
            errors.Add("currency must be EUR");
        if (request.Language?.ToUpperInvariant() is not ("FI" or "SV" or "EN"))
            errors.Add("language must be FI, SV or EN");
        if (!IsEmail(request.Customer?.Email))
            errors.Add("customer.email must be a valid e-mail address");
        if (!IsAbsoluteUrl(request.RedirectUrls?.Success) || !IsAbsoluteUrl(request.RedirectUrls?.Cancel))
            errors.Add("redirectUrls.success and redirectUrls.cancel must be absolute URLs");
        if (request.CallbackUrls != null && (!IsAbsoluteUrl(request.CallbackUrls.Success) || !IsAbsoluteUrl(request.CallbackUrls.Cancel)))
            errors.Add("callbackUrls.success and callbackUrls.cancel must be absolute URLs");
        if (request.CallbackDelay is < 0 or > 900)
            errors.Add("callbackDelay must be between 0 and 900 seconds");
        if (request.Items != null)
            ValidateItems(request.Items, request.Amount ?? 0, errors);

        var amount = request.Amount ?? 0;
        if (errors.Count == 0 && !ProvidersFor(amount).Any())
            errors.Add("no payment method accepts this amount");
        if (errors.Count > 0)
            return Error(StatusCodes.Status400BadRequest, "Validation failed", errors);

        var payment = new Payment
        {
            TransactionId = Guid.NewGuid().ToString(),
            Account = call.Account,
            Algorithm = call.Algorithm,
            Stamp = request.Stamp!,
            Reference = request.Reference!,
            Amount = amount,
            Currency = request.Currency!,
            Language = request.Language!.ToUpperInvariant(),
            SuccessUrl = request.RedirectUrls!.Success!,
            CancelUrl = request.RedirectUrls.Cancel!,
            CallbackSuccessUrl = request.CallbackUrls?.Success,
            CallbackCancelUrl = request.CallbackUrls?.Cancel,
            CallbackDelay = request.CallbackDelay ?? 0
        };

        var added = call.State.Locked(payments =>
        {
            if (payments.Any(p => p.Account == call.Account && p.Stamp == payment.Stamp))
                return false;
            payments.Add(payment);
            return true;
        });
        if (!added)
            return Error(StatusCodes.Status400BadRequest, "Validation failed", ["stamp has already been used"]);

        var baseUrl = call.BaseUrl;
        var providers = ProvidersFor(amount).ToList();
        Dictionary<string, object> ProviderWithForm(Provider provider)
        {
            var json = ProviderJson(provider, baseUrl);
            json["url"] = $"{baseUrl}/pay/{payment.TransactionId}/{provider.Id}";
            json["parameters"] = SignedValues(payment, call.Secret, null, provider.Id)
                .Select(v => new { name = v.Key, value = v.Value })
                .ToList();
            return json;
        }

        return new(StatusCodes.Status201Created, new
        {
            transactionId = payment.TransactionId,
            href = $"{baseUrl}/pay/{payment.TransactionId}",
            reference = payment.Reference,
            terms = ProviderCatalogue.Terms(payment.Language, baseUrl),
            groups = GroupsJson(providers, payment.Language, baseUrl, ProviderWithForm),
            providers = providers.Select(ProviderWithForm).ToList()
        }, payment.TransactionId);
    }

    private static void ValidateItems(List<PaymentItem?> items, long amount, List<string> errors)
    {
        if (items.Count == 0)
        {
            errors.Add("items must not be empty when given");
            return;
        }

        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            if (item == null)
                errors.Add($"items[{i}] is empty");
            else if (item.UnitPrice is null || Math.Abs(item.UnitPrice.Value) > MaxAmount)
                errors.Add($"items[{i}].unitPrice is missing or out of range");
            else if (item.Units is not > 0)
                errors.Add($"items[{i}].units must be positive");
            else if (item.VatPercentage is not (>= 0 and <= 100))
                errors.Add($"items[{i}].vatPercentage must be between 0 and 100");
            else if (string.IsNullOrWhiteSpace(item.ProductCode) || item.ProductCode.Length > 100)
                errors.Add($"items[{i}].productCode is required (at most 100 characters)");
            else if (item.Description?.Length > 1000)
                errors.Add($"items[{i}].description is longer than 1000 characters");
        }

        if (errors.Count == 0)
        {
            var total = items.Sum(i => i!.UnitPrice!.Value * i.Units!.Value);
            if (total != amount)
                errors.Add($"item total {total} does not match amount {amount}");
        }
    }

    private static ApiResult GetPayment(ApiCall call)
    {
        var transactionId = call.Http.Request.RouteValues["transactionId"]?.ToString() ?? "";
        if (call.Http.Request.Headers["checkout-transaction-id"].ToString() != transactionId)
            return Error(StatusCodes.Status400BadRequest, "checkout-transaction-id header must name the transaction");

        var info = call.State.Locked(payments =>
        {
            var payment = payments.FirstOrDefault(p => p.TransactionId == transactionId && p.Account == call.Account);
            return payment == null
                ? null
                : new
                {
                    transactionId = payment.TransactionId,
                    status = payment.Status,
                    amount = payment.Amount,
                    currency = payment.Currency,
                    stamp = payment.Stamp,
                    reference = payment.Reference,
                    createdAt = payment.CreatedAt.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                    href = $"{call.BaseUrl}/pay/{payment.TransactionId}",
                    provider = payment.Provider,
                    paidAt = payment.PaidAt?.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)
                };
        });

        return info == null
            ? Error(StatusCodes.Status404NotFound, "Transaction not found")
            : new(StatusCodes.Status200OK, info, transactionId);
    }

    #endregion

    #region Refunds

    private static ApiResult CreateRefund(ApiCall call)
    {
        var transactionId = call.Http.Request.RouteValues["transactionId"]?.ToString() ?? "";
        if (call.Http.Request.Headers["checkout-transaction-id"].ToString() != transactionId)
            return Error(StatusCodes.Status400BadRequest, "checkout-transaction-id header must name the transaction");

        var request = JsonSerializer.Deserialize<RefundRequest>(call.Body, Json);
        if (request == null)
            return Error(StatusCodes.Status400BadRequest, "Request body is missing");

        var errors = new List<string>();
        if (request.Amount is not > 0)
            errors.Add("amount must be positive");
        if (string.IsNullOrWhiteSpace(request.RefundStamp) || request.RefundStamp.Length > 200)
            errors.Add("refundStamp is required (at most 200 characters)");
        if (request.RefundReference?.Length > 200)
            errors.Add("refundReference is longer than 200 characters");
        if (request.Email != null && !IsEmail(request.Email))
            errors.Add("email must be a valid e-mail address");
        if (!IsAbsoluteUrl(request.CallbackUrls?.Success) || !IsAbsoluteUrl(request.CallbackUrls?.Cancel))
            errors.Add("callbackUrls.success and callbackUrls.cancel must be absolute URLs");
        if (errors.Count > 0)
            return Error(StatusCodes.Status400BadRequest, "Validation failed", errors);

        var state = call.State;
        var outcome = state.Locked<(ApiResult? Error, Payment? Payment, Refund? Refund)>(payments =>
        {
            var payment = payments.FirstOrDefault(p => p.TransactionId == transactionId && p.Account == call.Account);
            if (payment == null)
                return (Error(StatusCodes.Status404NotFound, "Transaction not found"), null, null);
            if (payment.Status != "ok")
                return (Error(StatusCodes.Status400BadRequest, $"Only a paid payment can be refunded (status {payment.Status})"), null, null);
            if (payments.Any(p => p.Account == call.Account && p.Refunds.Any(r => r.RefundStamp == request.RefundStamp)))
                return (Error(StatusCodes.Status400BadRequest, "Validation failed", ["refundStamp has already been used"]), null, null);

            var remaining = payment.Amount - payment.Refunds.Where(r => r.Status != "fail").Sum(r => r.Amount);
            if (request.Amount > remaining)
                return (Error(StatusCodes.Status400BadRequest, $"Refund amount {request.Amount} exceeds the refundable amount {remaining}"), null, null);

            var refund = new Refund
            {
                TransactionId = Guid.NewGuid().ToString(),
                RefundStamp = request.RefundStamp!,
                RefundReference = request.RefundReference,
                Amount = request.Amount!.Value,
                SuccessUrl = request.CallbackUrls!.Success!,
                CancelUrl = request.CallbackUrls.Cancel!,
                Status = state.RefundStatus
            };
            payment.Refunds.Add(refund);
            return (null, payment, refund);
        });

        if (outcome.Error != null)
            return outcome.Error;

        var (payment, refund) = (outcome.Payment!, outcome.Refund!);
        var secret = call.Secret;
        // A refund's outcome comes from configuration rather than from a provider. A refund
        // created as pending is settled to the configured result only when this callback runs
        // after the configured delay. Until then, GET requests and the 201 answer report the
        // created status.
        ScheduleCallback(call.Http, state.RefundCallbackDelaySeconds, () => state.Locked(_ =>
        {
            // A pending refund is settled now, with the configured result.
            if (refund.Status == "pending")
                refund.Status = state.PendingRefundResult;

            var values = new Dictionary<string, string?>
            {
                ["checkout-account"] = payment.Account,
                ["checkout-algorithm"] = payment.Algorithm,
                ["checkout-amount"] = refund.Amount.ToString(CultureInfo.InvariantCulture),
                ["checkout-stamp"] = refund.RefundStamp,
                ["checkout-reference"] = refund.RefundReference ?? payment.Reference,
                ["checkout-transaction-id"] = refund.TransactionId,
                ["checkout-status"] = refund.Status,
                ["checkout-provider"] = payment.Provider ?? ""
            };
            Sign(values, secret, payment.Algorithm);
            return QueryHelpers.AddQueryString(refund.Status == "ok" ? refund.SuccessUrl : refund.CancelUrl, values);
        }));

        return new(StatusCodes.Status201Created, new
        {
            transactionId = refund.TransactionId,
            provider = payment.Provider,
            status = refund.Status
        }, transactionId);
    }

    #endregion

    #region Helpers

    /// <summary>The signed checkout-* values that tell a shop (or a form target) the state of a payment.</summary>
    private static Dictionary<string, string?> SignedValues(Payment payment, string secret, string? status, string? provider)
    {
        var values = new Dictionary<string, string?>
        {
            ["checkout-account"] = payment.Account,
            ["checkout-algorithm"] = payment.Algorithm,
            ["checkout-amount"] = payment.Amount.ToString(CultureInfo.InvariantCulture),
            ["checkout-stamp"] = payment.Stamp,
            ["checkout-reference"] = payment.Reference,
            ["checkout-transaction-id"] = payment.TransactionId
        };
        if (status != null)
            values["checkout-status"] = status;
        if (provider != null)
            values["checkout-provider"] = provider;
        Sign(values, secret, payment.Algorithm);
        return values;
    }

    private static void Sign(Dictionary<string, string?> values, string secret, string algorithm)
        => values["signature"] = PaytrailHmac.Compute(values.Select(v => new KeyValuePair<string, string>(v.Key, v.Value ?? "")), "", secret, algorithm);

    /// <summary>
    /// Calls the URL that <paramref name="prepare"/> builds (when it is called, after the delay) in the background with
    /// GET; a failed call or a non-2xx answer is tried again, up to three times.
    /// </summary>
    private static void ScheduleCallback(HttpContext http, int delaySeconds, Func<string> prepare)
    {
        var factory = http.RequestServices.GetRequiredService<IHttpClientFactory>();
        var state = http.RequestServices.GetRequiredService<PaytrailStandInState>();
        var logger = http.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(PaytrailStandIn));

        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(delaySeconds));
            var url = prepare();
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                var statusCode = 0;
                try
                {
                    using var response = await factory.CreateClient(CallbackClient).GetAsync(url);
                    statusCode = (int)response.StatusCode;
                }
                catch (Exception exception)
                {
                    logger.LogWarning("Callback {Url} failed: {Message}", url, exception.Message);
                }

                state.AddDelivery(new CallbackDelivery(url, statusCode, DateTime.UtcNow));
                logger.LogInformation("Callback {Url} -> {Status}", url, statusCode);
                if (statusCode is >= 200 and < 300)
                    return;
                await Task.Delay(TimeSpan.FromSeconds(2));
            }
        });
    }

    private static bool IsAbsoluteUrl(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    private static bool IsEmail(string? email)
        => !string.IsNullOrWhiteSpace(email) && email.Length <= 200 && MailAddress.TryCreate(email, out var address)
           && address.Address == email && address.Host.Contains('.');

    #endregion
}
