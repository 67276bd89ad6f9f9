/*
 * Wraps the Paytrail REST API for listing payment providers, creating payments, reading payment
 * status and issuing refunds. Every public method builds a relative URL and passes it to
 * PerformRequestAsync. That method checks the credentials, serializes the body once, signs the
 * headers plus that body with PaytrailSignature, sends the request through an IHttpClientFactory
 * client and verifies the signature on 2xx responses. Failures surface as PaytrailException. The
 * public methods then turn the returned ApiResponse into typed results through DeserializeOrNull,
 * filling in empty lists or objects where the gateway omits data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain.Api;
using MelveVo.Plugin.Payments.PaytrailPayment.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core.Http;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Services
{
    /// <summary>
    /// Paytrail hosted-payment-page API client. Requests are signed with an HMAC over the request headers and the
    /// exact JSON body; signed responses are verified the same way.
    /// </summary>
    public class PaytrailApiClient : IPaytrailApiClient
    {
        #region Ctor

        public PaytrailApiClient(IHttpClientFactory httpClientFactory,
            PaytrailPaymentSettings paytrailPaymentSettings,
            ZENDATRALogger zendatraLogger)
        {
            _httpClientFactory = httpClientFactory;
            // The debug flag is read once here, so a settings change after construction is not
            // seen by this instance.
            _showDebugInfo = paytrailPaymentSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        #endregion

        #region Public API methods

        /// <summary>Lists payment methods available to the merchant.</summary>
        public virtual async Task<IList<PaytrailProvider>> GetProvidersAsync(PaytrailCredentials credentials, long? amount)
        {
            var url = PaytrailDefaults.ProvidersUrl;
            // A null, zero or negative amount leaves the query string off entirely.
            if (amount.HasValue && amount.Value > 0)
                url += $"?{PaytrailDefaults.QueryAmount}=" + amount.Value.ToString(CultureInfo.InvariantCulture);

            var result = await PerformRequestAsync(HttpMethod.Get, url, null, credentials, null, true);
            // An empty response body deserializes to null, which becomes an empty list rather than
            // an error.
            var list = DeserializeOrNull<List<PaytrailProvider>>(result) ?? new List<PaytrailProvider>();
            // Entries that are null or have a blank Id are dropped, so callers can rely on every
            // returned provider having an id.
            return list.Where(p => p != null && !string.IsNullOrWhiteSpace(p.Id)).ToList();
        }

        /// <summary>
        /// Lists payment methods available to the merchant together with their grouping data.
        /// </summary>
        public virtual async Task<PaytrailGroupedProvidersResponse> GetGroupedProvidersAsync(PaytrailCredentials credentials,
            long? amount, string language)
        {
            // Parts are collected first so that "?" is added only when at least one parameter
            // exists and "&" only between them.
            var queryParts = new List<string>();
            if (amount.HasValue && amount.Value > 0)
                queryParts.Add($"{PaytrailDefaults.QueryAmount}=" + amount.Value.ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrWhiteSpace(language))
                queryParts.Add("language=" + Uri.EscapeDataString(language.Trim().ToUpperInvariant()));

            // Example: amount 1500 and language "fi" give GroupedProvidersUrl followed by
            // "?{QueryAmount}=1500&language=FI".
            var url = PaytrailDefaults.GroupedProvidersUrl + (queryParts.Any() ? "?" + string.Join("&", queryParts) : "");

            var result = await PerformRequestAsync(HttpMethod.Get, url, null, credentials, null, true);
            var data = DeserializeOrNull<PaytrailGroupedProvidersResponse>(result) ?? new PaytrailGroupedProvidersResponse();
            // The gateway may omit either collection, so both are normalized to empty lists for
            // callers.
            data.Groups ??= new List<PaytrailGroupData>();
            data.Providers ??= new List<PaytrailProvider>();
            return data;
        }

        /// <summary>Creates a payment; returns transaction id + hosted payment-page href.</summary>
        public virtual async Task<PaytrailCreatePaymentResponse> CreatePaymentAsync(PaytrailCredentials credentials,
            PaytrailCreatePaymentRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            // Not retried on a 5xx/transport failure, but a 429 is retried once.
            var result = await PerformRequestAsync(HttpMethod.Post, PaytrailDefaults.PaymentUrl, request, credentials, null, false);
            // An empty body yields null here, which the following check treats the same as a
            // response without an id or link.
            var response = DeserializeOrNull<PaytrailCreatePaymentResponse>(result);

            // A response is usable only with both a transaction id and a hosted-page href. The
            // HTTP status and request id are kept in the exception for diagnosis.
            if (string.IsNullOrWhiteSpace(response?.TransactionId) || string.IsNullOrWhiteSpace(response.Href))
                throw new PaytrailException(result.RawStatusCode, Labels.PaymentResponseMissingUrl,
                    result.RequestId, result.ResponseContent);

            response.Providers ??= new List<PaytrailProvider>();
            response.Groups ??= new List<PaytrailGroupData>();
            return response;
        }

        /// <summary>Returns the live payment status, or null if the transaction is unknown to the gateway.</summary>
        public virtual async Task<PaytrailPaymentInfo> GetPaymentAsync(PaytrailCredentials credentials, string transactionId)
        {
            // Validation runs outside the try, so an empty id throws instead of being turned into
            // a null result.
            var id = EscapeTransaction(transactionId, nameof(transactionId));
            try
            {
                // The trimmed id is also sent as the transaction-id header and so becomes part of
                // the signed headers, while the escaped form goes into the path.
                var result = await PerformRequestAsync(HttpMethod.Get, $"{PaytrailDefaults.PaymentUrl}/{id}", null, credentials, transactionId.Trim(), true);
                return DeserializeOrNull<PaytrailPaymentInfo>(result);
            }
            catch (PaytrailException ex) when (ex.IsNotFound)
            {
                // Only not-found errors map to null. Signature, credential and other HTTP errors
                // still propagate.
                return null;
            }
        }

        /// <summary>Issues a full/partial refund.</summary>
        public virtual async Task<PaytrailRefundResponse> RefundAsync(PaytrailCredentials credentials, string transactionId,
            PaytrailRefundRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            var id = EscapeTransaction(transactionId, nameof(transactionId));
            // The last argument disables the 5xx and transport retry for refunds, while the
            // default still allows one retry after a 429.
            var result = await PerformRequestAsync(HttpMethod.Post, $"{PaytrailDefaults.PaymentUrl}/{id}/refund", request, credentials,
                transactionId.Trim(), false);
            // An empty response body yields a default PaytrailRefundResponse instead of null.
            return DeserializeOrNull<PaytrailRefundResponse>(result) ?? new PaytrailRefundResponse();
        }

        #endregion

        #region Private methods

        private async Task LogIfEnabledAsync(string message)
        {
            // Both the flag and a non-null logger are required, so a missing logger silently
            // disables logging.
            if (_showDebugInfo && _zendatraLogger != null)
                await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Central guard for the per-request credentials. Prevents a NullReferenceException from crashing the
        /// checkout flow when the account/secret are not configured, and gives a clear, Labels-backed error instead.
        /// </summary>
        private static void ValidateCredentials(PaytrailCredentials credentials)
        {
            // Runs before any header is built, which guarantees that the later Account.Trim() and
            // Secret.Trim() calls never see null.
            if (credentials == null || string.IsNullOrWhiteSpace(credentials.Account) || string.IsNullOrWhiteSpace(credentials.Secret))
                throw new PaytrailException((int)HttpStatusCode.Unauthorized, Labels.CredentialsMissing);
        }

        /// <summary>
        /// Validates a transaction id before it is embedded in a URL path, failing fast with a Labels message when it
        /// is empty. Also URL-encodes it so it cannot alter the request URL.
        /// </summary>
        private static string EscapeTransaction(string transactionId, string paramName)
        {
            if (string.IsNullOrWhiteSpace(transactionId))
                throw new PaytrailException((int)HttpStatusCode.BadRequest, Labels.ArgumentReferenceRequired.Replace("{0}", paramName));

            // Example: " ab/c " becomes "ab%2Fc", so a slash cannot add path segments.
            return Uri.EscapeDataString(transactionId.Trim());
        }

        /// <summary>
        /// Reads a (possibly comma-joined) response header from the message headers, falling back to content headers.
        /// </summary>
        private static string GetResponseHeader(HttpResponseMessage response, string name)
        {
            // Multiple values of one header are joined with ",". CollectResponseHeaders joins them
            // with a space instead.
            if (response.Headers.TryGetValues(name, out var values)) return string.Join(",", values);
            if (response.Content != null && response.Content.Headers.TryGetValues(name, out var cValues)) return string.Join(",", cValues);
            return null;
        }

        /// <summary>
        /// Collects the response headers (message + content) that carry the signature header prefix, re-keyed to
        /// lowercase invariant names, for verification by <see cref="PaytrailSignature"/>.
        /// </summary>
        private static List<KeyValuePair<string, string>> CollectResponseHeaders(HttpResponseMessage response)
        {
            // Content headers are appended because some headers the gateway sends may land on
            // HttpContent rather than on the response message.
            IEnumerable<KeyValuePair<string, IEnumerable<string>>> all = response.Headers.AsEnumerable();
            if (response.Content != null)
                all = all.Concat(response.Content.Headers);
            // Keys are lowercased so that the lookups and the signature computation see one
            // consistent casing whatever the server sent.
            return all
                .Where(h => h.Key.StartsWith(PaytrailDefaults.HeaderPrefix, StringComparison.OrdinalIgnoreCase))
                .Select(h => new KeyValuePair<string, string>(h.Key.ToLowerInvariant(), string.Join(" ", h.Value)))
                .ToList();
        }

        /// <summary>
        /// Builds, signs, sends and parses one request. The signature is computed over the request headers and the
        /// exact serialized JSON body, which is also sent as the request content. When <paramref name="retryIdempotent"/>
        /// is set, a 5xx response or a transport failure is retried once; when <paramref name="allowRetryOn429"/> is set,
        /// a 429 is retried once after the Retry-After delay (at most 10 s).
        /// </summary>
        private async Task<ApiResponse> PerformRequestAsync(HttpMethod method, string relativeUrl, object body,
            PaytrailCredentials credentials, string transactionId, bool retryIdempotent, bool allowRetryOn429 = true)
        {
            // Throws before any network work, so a missing account or secret costs no request.
            ValidateCredentials(credentials);

            var url = PaytrailDefaults.ApiBaseUrl + relativeUrl;

            // The exact string signed here is the one sent as content. Reserializing the body
            // later could change bytes and break the signature. With no body, the empty string is
            // what gets signed.
            var bodyString = body != null
                ? JsonConvert.SerializeObject(body, SerializerSettings)
                : string.Empty;

            // The order matters for the debug log below, which reads the nonce and timestamp by
            // index 3 and 4.
            var headers = new List<KeyValuePair<string, string>>
            {
                new(PaytrailDefaults.HeaderAccount, credentials.Account.Trim()),
                new(PaytrailDefaults.HeaderAlgorithm, PaytrailDefaults.Algorithm),
                new(PaytrailDefaults.HeaderMethod, method.Method.ToUpperInvariant()),
                new(PaytrailDefaults.HeaderNonce, Guid.NewGuid().ToString("N")),
                new(PaytrailDefaults.HeaderTimestamp, DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture))
            };

            if (!string.IsNullOrWhiteSpace(transactionId))
                headers.Add(new KeyValuePair<string, string>(PaytrailDefaults.HeaderTransactionId, transactionId.Trim()));

            // The secret is trimmed the same way here and at response verification, so stray
            // whitespace in settings affects both sides equally.
            var signature = PaytrailSignature.Compute(headers, bodyString, credentials.Secret.Trim(), PaytrailDefaults.Algorithm);

            if (_showDebugInfo)
                await LogIfEnabledAsync($"pt {method} {url} account={credentials.Account}{(credentials.IsTest ? " (TEST)" : "")} {headers[3].Key}={headers[3].Value} {headers[4].Key}={headers[4].Value} signature={signature}{(bodyString.Length > 0 ? Environment.NewLine + bodyString : "")}");

            try
            {
                var httpClient = _httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient);

                using var httpRequest = new HttpRequestMessage(method, url);
                // TryAddWithoutValidation keeps the header values exactly as signed, without
                // reformatting by HttpClient.
                foreach (var header in headers)
                    httpRequest.Headers.TryAddWithoutValidation(header.Key, header.Value);
                httpRequest.Headers.TryAddWithoutValidation(PaytrailDefaults.HeaderSignature, signature);
                httpRequest.Headers.TryAddWithoutValidation(PaytrailDefaults.HeaderPlatform, PaytrailDefaults.PlatformName);
                httpRequest.Headers.TryAddWithoutValidation("User-Agent", PaytrailDefaults.UserAgent);
                httpRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(PaytrailDefaults.ContentType));

                if (body != null)
                    httpRequest.Content = new StringContent(bodyString, Encoding.UTF8, PaytrailDefaults.ContentType);

                // Each attempt gets its own timeout. On expiry, the cancellation exception reaches
                // the generic catch below and is retried or wrapped like a transport failure.
                using var requestCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(PaytrailDefaults.RequestTimeoutSeconds));
                using var response = await httpClient.SendAsync(httpRequest, requestCts.Token);

                var statusCode = (int)response.StatusCode;
                var reasonPhrase = response.ReasonPhrase;
                // Retry-After is read only as a delta. A Retry-After given as a date leaves this
                // null, and the 2-second default applies.
                var retryAfter = response.Headers.RetryAfter?.Delta;
                var requestId = GetResponseHeader(response, PaytrailDefaults.HeaderRequestId);

                var bytes = response.Content != null
                    ? await response.Content.ReadAsByteArrayAsync(requestCts.Token)
                    : Array.Empty<byte>();
                // The body is decoded as UTF-8 regardless of any declared charset, and this same
                // string is used for signature verification and deserialization.
                var responseBody = Encoding.UTF8.GetString(bytes);

                if (_showDebugInfo)
                    await LogIfEnabledAsync($"pt {method} {url} -> {statusCode} req={requestId}{Environment.NewLine}{responseBody}");

                // Success responses carry a signature header that is verified against the response headers and body.
                if (statusCode >= 200 && statusCode < 300)
                {
                    // A 2xx without a signature header is rejected with status -1, marking a
                    // verification failure rather than an HTTP error.
                    var verifySignature = GetResponseHeader(response, PaytrailDefaults.HeaderSignature);
                    if (string.IsNullOrWhiteSpace(verifySignature))
                    {
                        await LogIfEnabledAsync($"pt {method} {url} missing signature");
                        throw new PaytrailException(-1, Labels.ResponseSignatureInvalid, requestId, responseBody);
                    }
                    else
                    {
                        var responseHeaders = CollectResponseHeaders(response);
                        // A missing algorithm header yields a default pair whose Value is null, so
                        // the configured default algorithm is used.
                        var responseAlgorithm = responseHeaders
                                        .FirstOrDefault(h => h.Key == PaytrailDefaults.HeaderAlgorithm)
                                        .Value ?? PaytrailDefaults.Algorithm;

                        // An unsupported algorithm short-circuits before Compute is called.
                        // Otherwise the signature is recomputed over the lowercased
                        // signature-prefixed headers and the raw body text.
                        if (!PaytrailSignature.IsSupportedAlgorithm(responseAlgorithm)
                            || !PaytrailSignature.Matches(PaytrailSignature.Compute(responseHeaders, responseBody,
                                credentials.Secret.Trim(), responseAlgorithm), verifySignature))
                        {
                            await LogIfEnabledAsync($"pt {method} {url} req={requestId} bad response signature");
                            throw new PaytrailException(-1, Labels.ResponseSignatureInvalid, requestId, responseBody);
                        }
                    }
                }
                else if (statusCode >= 500 && retryIdempotent)
                {
                    // Transient gateway failure: retry once before surfacing the error.
                    await Task.Delay(1000);
                    // Retrying with retryIdempotent false limits 5xx retries to one, while a 429
                    // on the retry can still wait and retry once.
                    return await PerformRequestAsync(method, relativeUrl, body, credentials, transactionId, false, allowRetryOn429);
                }
                else if (statusCode == 429 && allowRetryOn429)
                {
                    // Throttled: honour Retry-After (cap of 10 s) and retry once.
                    var delay = (retryAfter ?? TimeSpan.FromSeconds(2));
                    // Example: Retry-After of 30 s is capped to 10 s. No header at all waits 2 s.
                    if (delay > TimeSpan.FromSeconds(10)) delay = TimeSpan.FromSeconds(10);
                    await Task.Delay(delay);
                    // Passing false for the 429 flag allows one throttle retry. retryIdempotent is
                    // kept, so a 5xx on that retry can still be retried, which allows at most
                    // three attempts in total.
                    return await PerformRequestAsync(method, relativeUrl, body, credentials, transactionId, retryIdempotent, false);
                }
                else if (statusCode >= 400)
                {
                    // This branch also catches a 5xx when retries are off or spent, and a second
                    // 429.
                    throw ParseErrorResponse(statusCode, reasonPhrase, responseBody, requestId);
                }

                // Statuses below 400 that are not 2xx also return here, without signature
                // verification.
                return new ApiResponse { RawStatusCode = statusCode, ResponseContent = responseBody, RequestId = requestId };
            }
            catch (PaytrailException)
            {
                // Rethrown as-is so that signature and HTTP errors raised inside the try are
                // neither retried nor wrapped by the generic catch below.
                throw;
            }
            catch (Exception exc)
            {
                if (_showDebugInfo)
                    await LogIfEnabledAsync($"pt {method} {url} failed: {exc.Message}");

                if (retryIdempotent)
                {
                    await Task.Delay(1000);
                    // Transport failures and timeouts get the same single retry as a 5xx, and only
                    // when retryIdempotent is set.
                    return await PerformRequestAsync(method, relativeUrl, body, credentials, transactionId, false, allowRetryOn429);
                }

                // The original exception is kept as the inner exception, and its message is
                // appended to the label.
                throw new PaytrailException(Labels.RequestFailed + exc.Message, exc);
            }
        }

        private static T DeserializeOrNull<T>(ApiResponse response) where T : class
        {
            // A null response or a blank body returns null, and callers decide whether that means
            // empty or invalid.
            if (string.IsNullOrWhiteSpace(response?.ResponseContent))
                return null;

            try
            {
                return JsonConvert.DeserializeObject<T>(response.ResponseContent, SerializerSettings);
            }
            catch (Exception exc)
            {
                // A malformed body is reported with its status, request id and raw content, rather
                // than as a bare JSON exception.
                throw new PaytrailException(response.RawStatusCode, Labels.ResponseParseError + exc.Message,
                    response.RequestId, response.ResponseContent);
            }
        }

        private static PaytrailException ParseErrorResponse(int statusCode, string reasonPhrase, string responseContent, string requestId)
        {
            // A body that is not valid error JSON leaves error null, so the fallbacks below take
            // over.
            PaytrailError error = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(responseContent))
                    error = JsonConvert.DeserializeObject<PaytrailError>(responseContent, SerializerSettings);
            }
            catch
            {
                error = null;
            }

            var message = error?.Message?.Trim();

            // The error body's `meta` may be a string, an array or an object, rendered via JToken.
            var meta = RenderMeta(error?.Meta);
            // Example: message "Invalid" with meta ["a","b"] gives "Invalid (a, b)". A blank
            // message with the same meta gives just "a, b".
            if (!string.IsNullOrWhiteSpace(message) && !string.IsNullOrWhiteSpace(meta))
                message = message + " (" + meta + ")";
            else if (string.IsNullOrWhiteSpace(message))
                message = meta;

            if (string.IsNullOrWhiteSpace(message))
            {
                // The fallback order is the trimmed raw body, then the reason phrase, then the
                // enum name. A 503 with an empty body and no reason phrase gives
                // "ServiceUnavailable".
                message = string.IsNullOrWhiteSpace(responseContent)
                    ? (string.IsNullOrWhiteSpace(reasonPhrase) ? ((HttpStatusCode)statusCode).ToString() : reasonPhrase)
                    : responseContent.Trim();
                // Truncation to 500 characters applies only to this fallback text, not to messages
                // parsed from the error JSON.
                if (message.Length > 500)
                    message = message.Substring(0, 500);
            }

            return new PaytrailException(statusCode, message, requestId, responseContent);
        }

        /// <summary>
        /// Renders the error body's polymorphic <c>meta</c> into a display string: arrays are flattened into a
        /// comma-separated string, objects are rendered compactly and other values are passed through.
        /// </summary>
        private static string RenderMeta(JToken meta)
        {
            if (meta == null || meta.Type == JTokenType.Null)
                return null;

            switch (meta.Type)
            {
                case JTokenType.Array:
                    // For object items, the field named by Labels.ErrorCodeField is preferred, and
                    // the compact JSON is used only when it is absent. Example:
                    // [{field:"X"},"Y","Y"] renders as "X, Y" after blanks and duplicates are
                    // removed.
                    var parts = meta.Children()
                        .Select(item => item is JObject o
                            ? (o[Labels.ErrorCodeField]?.ToString() ?? o.ToString(Formatting.None))
                            : item.ToString())
                        .Where(v => !string.IsNullOrWhiteSpace(v))
                        .Distinct()
                        .ToList();
                    // An array that yields no non-blank values returns null, so the message
                    // composition treats it as absent.
                    return parts.Any() ? string.Join(", ", parts) : null;
                case JTokenType.Object:
                    return meta.ToString(Formatting.None);
                default:
                    return meta.ToString();
            }
        }

        #endregion

        #region Fields

        /// <summary>
        /// These settings produce the exact bytes that get signed. Null properties are omitted from
        /// request bodies, date-like strings stay strings when read, and the output is compact.
        /// </summary>
        private static readonly JsonSerializerSettings SerializerSettings = new()
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Formatting = Formatting.None
        };

        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ZENDATRALogger _zendatraLogger;
        private readonly bool _showDebugInfo;

        #endregion

        /// <summary>
        /// Carries one completed HTTP exchange from PerformRequestAsync to the deserializing
        /// callers. The status and request id travel with it for error reporting.
        /// </summary>
        private sealed class ApiResponse
        {
            public int RawStatusCode { get; set; }
            public string ResponseContent { get; set; }
            public string RequestId { get; set; }
        }
    }
}
