// Rules of the plugin's API client on Paytrail's error answers, with a scripted HTTP handler in place of Paytrail.
using System.Diagnostics;
using System.Net;
using System.Text;
using MelveVo.Plugin.Payments.PaytrailPayment;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain.Api;
using MelveVo.Plugin.Payments.PaytrailPayment.Helpers;
using MelveVo.Plugin.Payments.PaytrailPayment.Services;
using Xunit;

namespace PaytrailPayment.Tests;

/// <summary>
/// Each test builds a fresh client on a scripted handler. The number of requests recorded shows
/// whether the client retried.
/// </summary>
public class ApiClientRuleTests
{
    /// <summary>
    /// Built from the shared test account and secret. The same secret signs the scripted answers
    /// that have to pass the client's signature check.
    /// </summary>
    private static readonly PaytrailCredentials Credentials = new(Store.Account, Store.Secret, true);

    /// <summary>
    /// A minimal payment request of 100 cents in EUR, used wherever a test only needs a create
    /// call.
    /// </summary>
    private static readonly PaytrailCreatePaymentRequest Payment = new() { Stamp = "s", Reference = "r", Amount = 100, Currency = "EUR" };

    /// <summary>The client with a handler that gives the scripted answers in turn; the list gets the requests.</summary>
    private static (PaytrailApiClient Client, List<HttpRequestMessage> Requests) Client(params HttpResponseMessage[] answers)
    {
        // The handler is kept so that its Requests list can be handed back alongside the client.
        var handler = new Scripted(answers);
        return (new PaytrailApiClient(new Factory(handler), new PaytrailPaymentSettings(), null), handler.Requests);
    }

    /// <summary>
    /// Builds a JSON answer with the given status. When signedWith is set, it adds account,
    /// algorithm and nonce headers plus a signature computed over those headers and the body with
    /// that secret. Any secret other than Store.Secret therefore gives an answer the client should
    /// reject.
    /// </summary>
    private static HttpResponseMessage Answer(HttpStatusCode status, string json, string signedWith = null)
    {
        var answer = new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        if (signedWith != null)
        {
            var headers = new Dictionary<string, string> { ["checkout-account"] = Store.Account, ["checkout-algorithm"] = "sha256", ["checkout-nonce"] = "n" };
            foreach (var header in headers)
                answer.Headers.Add(header.Key, header.Value);
            answer.Headers.Add("signature", PaytrailSignature.Compute(headers, json, signedWith));
        }
        return answer;
    }

    /// <summary>
    /// A provider list with one entry, the OP provider the tests look for.
    /// </summary>
    private const string Providers = "[{\"id\":\"" + Store.OpProvider + "\",\"name\":\"OP\",\"group\":\"bank\"}]";

    [Fact]
    public async Task Error_answers_become_typed_failures_and_an_unknown_payment_is_null()
    {
        var (client, _) = Client(Answer(HttpStatusCode.Unauthorized, "{\"status\":\"error\",\"message\":\"Signature does not match\"}"));
        var refused = await Assert.ThrowsAsync<PaytrailException>(() => client.CreatePaymentAsync(Credentials, Payment));
        // A 401 keeps Paytrail's message as Message, leaves AdminMessage null and sets
        // IsUnauthorized.
        Assert.Equal((401, true, "Signature does not match", null), (refused.Status, refused.IsUnauthorized, refused.Message, refused.AdminMessage));

        (client, _) = Client(Answer(HttpStatusCode.BadRequest, "{\"status\":\"error\",\"message\":\"Validation failed\",\"meta\":[\"amount is missing\",\"stamp is missing\"]}"));
        var invalid = await Assert.ThrowsAsync<PaytrailException>(() => client.CreatePaymentAsync(Credentials, Payment));
        // For a validation error, the meta strings are joined with commas and appended in
        // parentheses to the message.
        Assert.Equal((true, "Validation failed (amount is missing, stamp is missing)"), (invalid.IsValidation, invalid.Message));

        (client, _) = Client(Answer(HttpStatusCode.NotFound, "{\"status\":\"error\",\"message\":\"Transaction not found\"}"));
        // A 404 when reading a payment is not thrown; the client returns null.
        Assert.Null(await client.GetPaymentAsync(Credentials, "unknown-id"));

        (client, _) = Client(Answer(HttpStatusCode.OK, Providers, signedWith: "NotTheSecret"));
        // A 200 signed with another secret is refused as a signature failure, even though its body
        // is well formed.
        Assert.True((await Assert.ThrowsAsync<PaytrailException>(() => client.GetProvidersAsync(Credentials, null))).IsSignature);
    }

    [Fact]
    public async Task A_failed_read_is_retried_once_a_failed_payment_is_not_and_throttling_waits_for_retry_after()
    {
        var (client, requests) = Client(Answer(HttpStatusCode.BadGateway, "{}"), Answer(HttpStatusCode.OK, Providers, Store.Secret));
        // A 502 on a read is retried once and the second, signed answer is used. The retried
        // request still carries the amount 7315 in its query string.
        Assert.Equal(Store.OpProvider, Assert.Single(await client.GetProvidersAsync(Credentials, 7315)).Id);
        Assert.Equal(2, requests.Count);
        Assert.EndsWith("/merchants/payment-providers?amount=7315", requests[1].RequestUri!.ToString());

        (client, requests) = Client(Answer(HttpStatusCode.ServiceUnavailable, "{}"), Answer(HttpStatusCode.ServiceUnavailable, "{}"));
        await Assert.ThrowsAsync<PaytrailException>(() => client.GetProvidersAsync(Credentials, null));
        // After two 503s in a row the client retries only once, then throws the failure.
        Assert.Equal(2, requests.Count);

        (client, requests) = Client(Answer(HttpStatusCode.ServiceUnavailable, "{}"));
        // Creating a payment is not retried after a 503, and the failure is typed as a transport
        // failure.
        Assert.True((await Assert.ThrowsAsync<PaytrailException>(() => client.CreatePaymentAsync(Credentials, Payment))).IsTransport);
        Assert.Single(requests);

        var throttled = Answer(HttpStatusCode.TooManyRequests, "{}");
        // A 429 with Retry-After of one second makes the client wait before its single retry. The
        // 900 ms floor below leaves room for timer slack.
        throttled.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(1));
        (client, requests) = Client(throttled, Answer(HttpStatusCode.OK, "{\"transactionId\":\"t\",\"href\":\"https://paytrail.test/pay/t\"}", Store.Secret));
        var watch = Stopwatch.StartNew();
        Assert.Equal("t", (await client.CreatePaymentAsync(Credentials, Payment)).TransactionId);
        Assert.True(watch.ElapsedMilliseconds >= 900, $"retried after {watch.ElapsedMilliseconds} ms");
        Assert.Equal(2, requests.Count);
    }

    /// <summary>
    /// Hands out the scripted answers in the order requests arrive and records each request first.
    /// The array needs one answer for each request the test expects.
    /// </summary>
    private sealed class Scripted(HttpResponseMessage[] answers) : HttpMessageHandler
    {
        public List<HttpRequestMessage> Requests { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request);
            // After the add, Count is 1 for the first request, so that request gets answers[0].
            return Task.FromResult(answers[Requests.Count - 1]);
        }
    }

    private sealed class Factory(HttpMessageHandler handler) : IHttpClientFactory
    {
        /// <summary>
        /// disposeHandler false keeps the shared handler, and the requests it recorded, alive when
        /// the client disposes an HttpClient.
        /// </summary>
        public HttpClient CreateClient(string name) => new(handler, false);
    }
}
