/*
 * Turns a Paytrail payment result into an order confirmation, and parses and checks the callback
 * or redirect data that feeds it. Callback query values are read into payment data, and the query
 * signature is checked against the store's credentials. ProcessPaymentResultAsync then confirms
 * the payment for one order GUID at a time under two nested locks. A caller that cannot get the
 * outer lock polls for the order instead, and reports busy so Paytrail retries later. In test mode
 * the data can be re-read from the API, and order lookups retry while the order is still being
 * created.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using MelveVo.Plugin.Payments.PaytrailPayment.Helpers;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Services
{
    public partial class PaytrailPaymentManager : IPaytrailPaymentManager
    {
        private readonly IPaytrailApiClient _client;
        private readonly IPaytrailTransactionService _paytrailTransactionService;
        private readonly IAddressService _addressService;
        private readonly ICountryService _countryService;
        private readonly IStateProvinceService _stateProvinceService;
        private readonly ICustomerService _customerService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IProductService _productService;
        private readonly IOrderService _orderService;
        private readonly ICurrencyService _currencyService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IOrderProcessingService _orderProcessingService;
        private readonly IPriceCalculationService _priceCalculationService;
        private readonly IPriceFormatter _priceFormatter;
        private readonly ITaxService _taxService;
        private readonly IGiftCardService _giftCardService;
        private readonly IRewardPointService _rewardPointService;
        private readonly IPaymentService _paymentService;
        private readonly ISettingService _settingService;
        private readonly ILocalizationService _localizationService;
        private readonly ILanguageService _languageService;
        private readonly IStoreService _storeService;
        private readonly IStaticCacheManager _staticCacheManager;
        /// <summary>
        /// Key-based lock used by ProcessPaymentResultAsync inside the in-process
        /// PaytrailOrderLock, so callbacks that reach the same order at once do not both create it.
        /// </summary>
        private readonly ILocker _locker;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly Nop.Services.Helpers.IWebHelper _webHelper;
        private readonly ILogger _logger;
        private readonly CurrencySettings _currencySettings;
        private readonly OrderSettings _orderSettings;
        private readonly ShippingSettings _shippingSettings;
        private readonly ShoppingCartSettings _shoppingCartSettings;
        private readonly bool _debugMode;
        private readonly ZENDATRALogger _pluginLogger;

        #region Maksun konfirmaatio (transaktion käsittely Paytrail confirm / cancel / redirect)

        public virtual async Task<PaytrailConfirmResult> ProcessPaymentResultAsync(PaytrailTransaction transaction, PaytrailPaymentData data, string source)
        {
            ArgumentNullException.ThrowIfNull(transaction);
            ArgumentNullException.ThrowIfNull(data);

            // The in-process lock is keyed by OrderGuid and is released when this block ends, so
            // the polling loop below runs without holding it.
            using (await PaytrailOrderLock.LockAsync(transaction.OrderGuid, 30000))
            {
                PaytrailConfirmResult result = null;
                Exception error = null;

                // PerformActionWithLockAsync returns false without running the delegate when the
                // key is already held; in that case execution falls through to the polling loop.
                var action = await _locker.PerformActionWithLockAsync(
                    string.Format(PaytrailDefaults.CreateOrderLockKey, transaction.OrderGuid),
                    TimeSpan.FromSeconds(PaytrailDefaults.CreateOrderLockSeconds),
                    async () =>
                    {
                        // The exception is captured rather than thrown inside the delegate, so the
                        // lock call returns normally before the error is raised.
                        try
                        {
                            result = await ConfirmPaymentAsync(data, transaction.Id, source);
                        }
                        catch (Exception e)
                        {
                            error = e;
                        }
                    });

                if (error != null)
                {
                    // Rethrowing through ExceptionDispatchInfo keeps the original stack trace of
                    // the failure inside ConfirmPaymentAsync.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
                }

                if (action)
                {
                    // A confirmation that produced no result is still reported as final, with no
                    // order, so the caller does not treat it as busy.
                    return result
                        ?? PaytrailConfirmResult.Final(null, null);
                }
            }

            // Another callback holds the order lock; each pass waits, then checks whether that
            // callback has already created the order.
            for (var i = 0; i < PaytrailDefaults.CreateOrderWaitRetries; i++)
            {
                await Task.Delay(PaytrailDefaults.CreateOrderWaitDelayMs);

                var existing = await _orderService.GetOrderByGuidAsync(transaction.OrderGuid);
                if (existing != null)
                {
                    // Busy is returned even when the order exists, so the caller learns that the
                    // order was made by another callback, not by this one.
                    return PaytrailConfirmResult.Busy(existing);
                }
            }

            // The wait in the log is integer seconds; for example, 5 retries of 500 ms give 2500 /
            // 1000 = 2.
            await LogDebugAsync(
                $"{source} - {transaction.Stamp}: another callback was handling the order for " +
                $"~{PaytrailDefaults.CreateOrderWaitRetries * PaytrailDefaults.CreateOrderWaitDelayMs / 1000}s. Responding busy for Paytrail retry.");

            return PaytrailConfirmResult.Busy(null);
        }

        #endregion

        #region Maksutiedon haku

        public virtual async Task<PaytrailPaymentData> GetPaymentDataAsync(PaytrailTransaction transaction)
        {
            return await PaytrailGetPaymentDataAsync(transaction, null);
        }

        public virtual async Task<PaytrailPaymentData> ConfirmTestModeDataAsync
        (
            PaytrailPaymentSettings settings,
            PaytrailTransaction transaction,
            PaytrailPaymentData data
        )
        {
            // The API re-read happens only in test mode and only for data marked as started; in
            // every other case the callback data is returned unchanged.
            if (settings == null || !settings.TestMode || data == null || !data.IsStarted)
            {
                return data;
            }

            try
            {
                // The transaction id from the callback is passed only when the stored transaction
                // has no Paytrail id yet; otherwise null is passed.
                var details = await PaytrailGetPaymentDataAsync
                (
                    transaction,
                    string.IsNullOrWhiteSpace(transaction.PaytrailTransactionId)
                        ? data.TransactionId
                        : null
                );

                if (details == null)
                {
                    await LogDebugAsync(
                        $"Paytrail create returned /pay/{transaction.Stamp} with status: {data.Status} " +
                        "but re-read from API returned null - confirming from callback data.");
                }

                // A null re-read or a thrown lookup both fall back to the callback data, so
                // confirmation still goes ahead.
                return details ?? data;
            }
            catch (Exception e)
            {
                await LogDebugAsync(
                    $"Paytrail API lookup failed for transaction {transaction.Stamp}: {e.Message}. " +
                    $"Payment said {data.Status} but callback did not say so - confirming from callback data.");
                return data;
            }
        }

        #endregion

        #region Maksudata kyselystä

        public virtual PaytrailPaymentData GetPaymentDataFromQuery(IQueryCollection query)
        {
            // Blank or whitespace-only values become null and the rest are trimmed, so a missing
            // key and an empty key look the same.
            string Value(string key)
            {
                string value = query[key].ToString();
                return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            }

            // Without a query only Origin is set, leaving Status, Stamp and the other fields
            // unset.
            if (query == null)
            {
                return new PaytrailPaymentData
                {
                    Origin = PaytrailDefaults.GetPaymentDataOrigin
                };
            }

            // An absent or non-integer amount fails TryParse and leaves Amount at 0; for example,
            // "12.50" gives 0.
            long.TryParse(query[PaytrailCodes.QueryAmount].ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var amount);

            return new PaytrailPaymentData
            {
                Status = Value(PaytrailCodes.QueryStatus),
                TransactionId = Value(PaytrailCodes.QueryTransactionId),
                Amount = amount,
                Provider = Value(PaytrailCodes.QueryProvider),
                Reference = Value(PaytrailCodes.QueryReference),
                Stamp = Value(PaytrailCodes.QueryStamp),
                Origin = PaytrailDefaults.GetPaymentDataOrigin
            };
        }

        #endregion

        #region Allekirjoituksen varmistus (callback)

        public virtual async Task<bool> VerifyQueryAsync(IQueryCollection query, PaytrailPaymentSettings settings)
        {
            // Verification fails at once when there is no query or the settings lack credentials.
            if (query == null || !HasCredentials(settings))
            {
                return false;
            }

            var alg = query[PaytrailCodes.QueryAlgorithm].ToString().Trim();
            if (!PaytrailSignature.IsSupportedAlgorithm(alg))
            {
                await LogDebugAsync($"VerifyQuery: unsupported algorithm '{alg}'.");
                return false;
            }

            var credentials = GetCredentials(settings);

            var account = query[PaytrailCodes.QueryAccount].ToString().Trim();
            // The account must match exactly, including case, before any signature work is done.
            if (!string.Equals(account, credentials.Account, StringComparison.Ordinal))
            {
                await LogDebugAsync($"VerifyQuery: account mismatch '{account}' vs '{credentials.Account}'.");
                return false;
            }

            // Every query parameter is handed over as a header pair; PaytrailSignature.Compute
            // decides which of them enter the signature.
            var headers = query.Select(q => new KeyValuePair<string, string>(q.Key, q.Value.ToString()));

            // A redirect or callback query has no body, so the signature is computed over an empty
            // body with the configured secret.
            var computed = PaytrailSignature.Compute(headers, "", credentials.Secret, alg);

            return PaytrailSignature.Matches(computed, query[PaytrailCodes.QuerySignature].ToString());
        }
        #endregion

        #region Tilauksen haku

        public virtual async Task<Order> GetNopCommerceOrderAsync(Guid orderGuid)
        {
            // An empty GUID never matches an order, so it returns null without any lookup or
            // delay.
            if (orderGuid == Guid.Empty)
            {
                return null;
            }

            var order = await _orderService.GetOrderByGuidAsync(orderGuid);
            // The lookup is retried while the order is missing, because the order may still be in
            // creation; in the worst case this waits OrderLookupRetries times OrderLookupDelayMs
            // and then returns null.
            for (var i = 0; order == null && i < PaytrailDefaults.OrderLookupRetries; i++)
            {
                await Task.Delay(PaytrailDefaults.OrderLookupDelayMs);
                order = await _orderService.GetOrderByGuidAsync(orderGuid);
            }

            if (order != null)
            {
                // The order found by GUID is loaded again by its Id, so the returned instance
                // comes from the by-id lookup.
                order = await _orderService.GetOrderByIdAsync(order.Id);
            }

            return order;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The Paytrail id and the stamp are joined with nothing between them; with no Paytrail id
        /// the label is just the stamp. A null transaction throws.
        /// </summary>
        private static string GetTransactionLabel(PaytrailTransaction transaction)
        {
            if (!string.IsNullOrWhiteSpace(transaction.PaytrailTransactionId))
            {
                return transaction.PaytrailTransactionId + "" + transaction.Stamp + "";
            }

            return "" + transaction.Stamp + "";
        }

        #endregion
    }
}
