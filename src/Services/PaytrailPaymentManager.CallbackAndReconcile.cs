/*
 * Handles Paytrail's payment notifications and a periodic sweep that settles transactions whose
 * notification never came, plus shared helpers for currency, stamps, languages, amounts and
 * addresses. A callback is checked in a fixed order: stamp, local transaction, store credentials,
 * signature, then test-mode confirmation. Both the callback and the sweep hand the payment data to
 * ProcessPaymentResultAsync with a source label, "callback" or "reconcile". After that, the sweep
 * expires open transactions past the maximum age and marks long-pending ones as unpaid with an
 * order note. The constructor stores each dependency in fields used throughout this partial class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain.Api;
using MelveVo.Plugin.Payments.PaytrailPayment.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Services.Tax;
using ILogger = Nop.Services.Logging.ILogger;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Services
{
    /// <summary>
    /// Implements <see cref="IPaytrailPaymentManager"/>.
    /// </summary>
    public partial class PaytrailPaymentManager : IPaytrailPaymentManager
    {
        #region Ctor

        public PaytrailPaymentManager(IPaytrailApiClient apiClient,
            IPaytrailTransactionService transactionService,
            IAddressService addressService,
            ICountryService countryService,
            IStateProvinceService stateProvinceService,
            ICustomerService customerService,
            IGenericAttributeService genericAttributeService,
            IProductService productService,
            IOrderService orderService,
            ICurrencyService currencyService,
            IShoppingCartService shoppingCartService,
            IOrderTotalCalculationService orderTotalCalculationService,
            IOrderProcessingService orderProcessingService,
            IPriceCalculationService priceCalculationService,
            IPriceFormatter priceFormatter,
            ITaxService taxService,
            IGiftCardService giftCardService,
            IRewardPointService rewardPointService,
            IPaymentService paymentService,
            ISettingService settingService,
            ILocalizationService localizationService,
            ILanguageService languageService,
            IStoreService storeService,
            IStaticCacheManager staticCacheManager,
            ILocker locker,
            IHttpContextAccessor httpContextAccessor,
            IWorkContext workContext,
            IStoreContext storeContext,
            IWebHelper webHelper,
            ILogger logger,
            CurrencySettings currencySettings,
            OrderSettings orderSettings,
            ShippingSettings shippingSettings,
            ShoppingCartSettings shoppingCartSettings,
            PaytrailPaymentSettings paytrailPaymentSettings,
            ZENDATRALogger zendatraLogger)
        {
            _client = apiClient;
            _paytrailTransactionService = transactionService;
            _addressService = addressService;
            _countryService = countryService;
            _stateProvinceService = stateProvinceService;
            _customerService = customerService;
            _genericAttributeService = genericAttributeService;
            _productService = productService;
            _orderService = orderService;
            _currencyService = currencyService;
            _shoppingCartService = shoppingCartService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _orderProcessingService = orderProcessingService;
            _priceCalculationService = priceCalculationService;
            _priceFormatter = priceFormatter;
            _taxService = taxService;
            _giftCardService = giftCardService;
            _rewardPointService = rewardPointService;
            _paymentService = paymentService;
            _settingService = settingService;
            _localizationService = localizationService;
            _languageService = languageService;
            _storeService = storeService;
            _staticCacheManager = staticCacheManager;
            _locker = locker;
            _httpContextAccessor = httpContextAccessor;
            _workContext = workContext;
            _storeContext = storeContext;
            _webHelper = webHelper;
            _logger = logger;
            _currencySettings = currencySettings;
            _orderSettings = orderSettings;
            _shippingSettings = shippingSettings;
            _shoppingCartSettings = shoppingCartSettings;
            // The debug flag is copied once here, so a later change to showDebugInfo is not seen
            // by an instance already built, and the summary log in ProcessCallbackAsync depends on
            // it.
            _debugMode = paytrailPaymentSettings.showDebugInfo;
            _pluginLogger = zendatraLogger;
        }

        #endregion



        #region Callback

        /// <summary>
        /// Handles a Paytrail payment notification: verifies the signature, then confirms the order.
        /// Returning <see cref="PaytrailCallbackResult.Retry"/> asks Paytrail to retry.
        /// </summary>
        public virtual async Task<PaytrailCallbackResult> ProcessCallbackAsync(IQueryCollection query)
        {
            // If query itself is null, the null-conditional indexer yields no value and ToString
            // gives an empty string, so a null query ends as BadRequest just like a missing stamp.
            var stamp = query?[PaytrailCodes.QueryStamp].ToString();
            if (string.IsNullOrWhiteSpace(stamp))
            {
                // Without the order reference there is nothing we can track.
                return PaytrailCallbackResult.BadRequest;
            }

            var transaction = await _paytrailTransactionService.GetTransactionByStampAsync(stamp);
            if (transaction == null)
            {
                // Not one of our transactions - nothing to do (missing local transaction).
                await LogDebugAsync(
                    $"Paytrail callback acknowledged (no OK) because no local transaction exists for stamp {stamp}; nothing to confirm.");
                return PaytrailCallbackResult.Ok;
            }

            // Settings and credentials come from the store recorded on the transaction, not from
            // the request that delivered the notification.
            var settings = await LoadSettingsAsync(transaction.StoreId);
            if (!HasCredentials(settings))
            {
                // Not configured for this store: OK tells Paytrail to stop retrying this notification.
                await LogDebugAsync(
                    $"Paytrail callback acknowledged (no OK) for stamp {stamp} because no payment settings/credentials are configured for store {transaction.StoreId}; the notification is ignored and no retry will occur.");
                return PaytrailCallbackResult.Ok;
            }

            // The signature can only be checked once the transaction's store settings are known,
            // because verification is given those settings.
            if (!await VerifyQueryAsync(query, settings))
            {
                // Log the received params so a failure can be diagnosed without re-deploying with debug on.
                var receivedParams = string.Join(", ", query.Select(q => $"{q.Key}={q.Value}"));
                var badSignatureMessage = $"Paytrail callback failed signature verification for stamp {stamp}. Received params: {receivedParams}";
                await _logger.WarningAsync(badSignatureMessage, null, null);
                await LogDebugAsync(badSignatureMessage);
                return PaytrailCallbackResult.BadRequest;
            }

            // Payment data is read from the same query parameters whose signature has just been
            // verified.
            var data = GetPaymentDataFromQuery(query);

            // A null result from the test-mode confirmation ends the notification with Ok, and
            // nothing is processed.
            data = await ConfirmTestModeDataAsync(settings, transaction, data);
            if (data == null)
            {
                return PaytrailCallbackResult.Ok;
            }

            var result = await ProcessPaymentResultAsync(transaction, data, "callback");

            // A busy result is retried twice, two seconds apart, before asking for a redelivery.
            for (var attempt = 0; result.IsBusy && attempt < 2; attempt++)
            {
                // In the worst case the two retries add about four seconds to the response before
                // Retry is returned.
                await Task.Delay(2000);
                result = await ProcessPaymentResultAsync(transaction, data, "callback");
            }

            if (_debugMode)
            {
                await LogDebugAsync(
                    $"Paytrail callback for order {stamp}: status={data.Status}, outcome={result.State}, busy={result.IsBusy}, orderId={result.Order?.Id}");
            }

            // Only a result still busy after all three attempts asks for redelivery; any other
            // state is acknowledged with Ok.
            return result.IsBusy ? PaytrailCallbackResult.Retry : PaytrailCallbackResult.Ok;
        }

        #endregion

        #region Reconcile

        /// <summary>
        /// Sweeps open transactions and confirms the ones whose notification never arrived (missed callback),
        /// then expires old open transactions and marks long-pending ones as unpaid.
        /// </summary>
        public virtual async Task ReconcileAsync()
        {
            // One timestamp is taken for the whole sweep, so every cutoff and the later
            // UpdatedOnUtc comparison share the same reference point.
            var now = DateTime.UtcNow;
            // This is the newest cutoff passed to the query: with a minimum age of, say, 10
            // minutes, a sweep at 12:00 passes 11:50.
            var toDate = now.AddMinutes(-PaytrailDefaults.ReconcileMinAgeMinutes);
            var settingsByStore = new Dictionary<int, PaytrailPaymentSettings>();

            // The query gets the open-transaction age limit in hours, the pending age limit in
            // days, the newest cutoff and the batch size.
            var transactions = await _paytrailTransactionService.GetTransactionsToReconcileAsync(
                now.AddHours(-PaytrailDefaults.ReconcileMaxAgeHours),
                now.AddDays(-PaytrailDefaults.ReconcilePendingMaxAgeDays),
                toDate,
                PaytrailDefaults.ReconcileBatchSize);

            foreach (var transaction in transactions)
            {
                // Each transaction has its own try block, so one failure is logged and the sweep
                // moves on to the next.
                try
                {
                    var settings = await LoadSettingsForStoreAsync(transaction.StoreId);
                    if (!HasCredentials(settings))
                    {
                        // Transactions of stores without credentials are skipped without being
                        // saved.
                        continue;
                    }

                    var data = await GetPaymentDataAsync(transaction);
                    if (data == null || data.IsNew)
                    {
                        // No confirmed payment yet (or the API could not be queried) - try again on a later sweep.
                        await _paytrailTransactionService.UpdateTransactionAsync(transaction);
                        continue;
                    }

                    // The same ProcessPaymentResultAsync as the callback is used here, but a busy
                    // result is not retried in this sweep.
                    var result = await ProcessPaymentResultAsync(transaction, data, "reconcile");

                    await LogDebugAsync(
                        $"Paytrail reconcile for order {transaction.Stamp}: status={data.Status}, outcome={result.State}, orderId={result.Order?.Id}");

                    // The transaction is read again because processing may have saved a newer
                    // copy. It is saved once more only when its UpdatedOnUtc is still earlier than
                    // the sweep start, which means nothing wrote it during this sweep.
                    var pendingTransaction = await _paytrailTransactionService.GetTransactionByIdAsync(transaction.Id);
                    if (pendingTransaction != null && pendingTransaction.UpdatedOnUtc < now)
                    {
                        await _paytrailTransactionService.UpdateTransactionAsync(pendingTransaction);
                    }
                }
                catch (NoFoundOrderException ex)
                {
                    // A NoFoundOrderException goes only to the debug log; any other exception is
                    // logged as an error with the transaction label.
                    await LogDebugAsync("Paytrail reconcile skipped: " + ex.Message);
                }
                catch (Exception ex)
                {
                    await _logger.ErrorAsync($"Paytrail reconcile failed for order {GetTransactionLabel(transaction)}. {ex.Message}", ex, null);
                }
            }

            // Housekeeping: open transactions older than the maximum age are expired.
            var expired = await _paytrailTransactionService.ExpireTransactionsAsync(now.AddHours(-PaytrailDefaults.ReconcileMaxAgeHours));
            // ExpireTransactionsAsync returns a count, and a count of zero writes nothing to the
            // log.
            if (expired > 0)
            {
                await LogDebugAsync($"Paytrail reconcile: expired {expired} open transaction(s) without a completed redirect.");
            }

            // Transactions still pending past the maximum pending age are expired and noted on the order as unpaid.
            var stale = await _paytrailTransactionService.GetStalePendingTransactionsAsync(
                now.AddDays(-PaytrailDefaults.ReconcilePendingMaxAgeDays),
                PaytrailDefaults.ReconcileBatchSize);

            // Stale transactions are handled after the main loop and the expiry step, each in its
            // own try block.
            foreach (var transaction in stale)
            {
                try
                {
                    // Status and note are saved before the warning and the order note, so if
                    // writing the order note fails the transaction stays Expired and only the
                    // error is logged.
                    transaction.Status = PaytrailTransactionStatus.Expired;
                    transaction.Note = $"Payment still pending {transaction.PaytrailStatus} after {PaytrailDefaults.ReconcilePendingMaxAgeDays}d \u2192 Marked as unpaid";
                    await _paytrailTransactionService.UpdateTransactionAsync(transaction);

                    var message = $"Marked as unpaid: Paytrail transaction {GetTransactionLabel(transaction)} for amount {PaytrailAmount.Format(transaction.Amount, PaytrailDefaults.Currency)} is still {transaction.PaytrailStatus} after {PaytrailDefaults.ReconcilePendingMaxAgeDays} days.";
                    await _logger.WarningAsync(message, null, null);

                    // The order is looked up by id first and by order guid second. A transaction
                    // with no matching order still gets the warning, but no order note.
                    var order = await GetTransactionOrderAsync(transaction);
                    if (order != null)
                    {
                        await SaveOrderNoteAsync(order, message, false, false);
                    }
                }
                catch (Exception ex)
                {
                    await _logger.ErrorAsync($"Paytrail stale recovery failed for order {GetTransactionLabel(transaction)}. {ex.Message}", ex, null);
                }
            }

            // Settings are loaded once per store during a sweep.
            async Task<PaytrailPaymentSettings> LoadSettingsForStoreAsync(int storeId)
            {
                // Settings without credentials are cached as well, so such a store is loaded once
                // per sweep and then skipped each time.
                if (!settingsByStore.TryGetValue(storeId, out var storeSettings))
                {
                    storeSettings = await LoadSettingsAsync(storeId);
                    settingsByStore[storeId] = storeSettings;
                }

                return storeSettings;
            }
        }

        #endregion





        #region Common

        /// <summary>
        /// Localized resource, falling back to the resource name itself.
        /// </summary>
        private async Task<string> GetResourceAsync(string resource)
        {
            // A null from the localization service falls back to the resource key, so callers get
            // the key itself rather than null.
            return await _localizationService.GetResourceAsync(resource) ?? resource;
        }

        #endregion

        #region Formatting

        private CacheKey PrepareCacheKey(string key, params object[] parameters)
        {
            // The cache time is set after PrepareKey and replaces the key's default, so these
            // entries last ProvidersCacheMinutes.
            var cacheKey = _staticCacheManager.PrepareKey(new CacheKey(key), parameters);
            cacheKey.CacheTime = PaytrailDefaults.ProvidersCacheMinutes;
            return cacheKey;
        }

        private string GetStoreUrl()
        {
            // A trailing slash is trimmed so that paths appended with a leading slash do not
            // double it.
            return _webHelper.GetStoreLocation().TrimEnd('/');
        }

        private async Task<Currency> GetPrimaryCurrencyAsync()
        {
            // A primary currency id that does not resolve throws instead of returning null.
            return await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId)
                ?? throw new NopException($"primary store currency {_currencySettings.PrimaryStoreCurrencyId} not configured");
        }

        /// <summary>
        /// Only EUR is accepted by Paytrail.
        /// </summary>
        private static bool IsSupportedCurrency(string currencyCode)
        {
            // Null becomes an empty string and fails the check, while a padded " eur " is trimmed
            // and matches case-insensitively.
            return string.Equals((currencyCode ?? "").Trim(), PaytrailDefaults.Currency, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the amount when the currency is supported by Paytrail; for any other currency the order is rejected and the product ids are logged.
        /// </summary>
        private async Task<decimal> ConvertToPaytrailCurrencyAsync(decimal amount, Currency currency)
        {
            // No conversion happens here: a supported currency returns the amount unchanged, and
            // any other currency ends in a NopException.
            if (IsSupportedCurrency(currency.CurrencyCode))
            {
                return amount;
            }

            //Log the exact product ids of the order so the offending item can be identified straight away.
            var cart = await _shoppingCartService.GetShoppingCartAsync(await _workContext.GetCurrentCustomerAsync(), ShoppingCartType.ShoppingCart, (await _storeContext.GetCurrentStoreAsync()).Id);
            // The cart is read for the current customer and store from the work and store
            // contexts. A null cart logs the Unknown value instead of ids; otherwise the text
            // looks like "12(qty 2), 40(qty 1)".
            var productIds = cart == null ? PaytrailDefaults.Unknown : string.Join(", ", cart.Select(item => $"{item.ProductId}(qty {item.Quantity})"));
            await _pluginLogger.LogInformation($"Order placement rejected: currency {currency.CurrencyCode} is not supported by Paytrail (only {PaytrailDefaults.Currency}). Order product id(s): {productIds}. Set the store's primary currency to EUR to allow placing the order.");

            // The exception message is the localized resource, or the resource key when no text is
            // defined.
            throw new NopException(await GetResourceAsync("Plugins.Payments.PaytrailPayment.UnsupportedCurrency"));
        }

        /// <summary>
        /// Builds a stamp from the order guid and a new random guid, cut to 41 characters, so each call gives a new stamp.
        /// </summary>
        private static string BuildStamp(Guid paytrailOrderId)
        {
            // Each guid in N format is 32 hex characters, so the 64-character join is cut to 41:
            // all 32 of the order guid plus the first 9 of the random one.
            return $"{paytrailOrderId:N}{Guid.NewGuid():N}".Substring(0, 41);
        }

        /// <summary>
        /// The first 8 characters of the order guid, upper case.
        /// </summary>
        private static string GetMerchantReference(Guid paytrailOrderId)
        {
            // For an order guid starting a1b2c3d4, the reference is A1B2C3D4.
            return paytrailOrderId.ToString("N").Substring(0, 8).ToUpperInvariant();
        }

        private async Task<Language> GetLanguageAsync(int languageId)
        {
            var language = await _languageService.GetLanguageByIdAsync(languageId);
            // Fallback order: the requested language if it is published, then the first published
            // language of the current store (hidden ones included), then any language of that
            // store, and only then an exception.
            if (language != null && language.Published)
            {
                return language;
            }

            var languages = await _languageService.GetAllLanguagesAsync(showHidden: true, storeId: (await _storeContext.GetCurrentStoreAsync()).Id);
            return languages.FirstOrDefault(current => current.Published)
                ?? languages.FirstOrDefault()
                ?? throw new NopException("No published Paytrail language option found for payment provider.");
        }

        /// <summary>
        /// The shop amounts are passed to Paytrail in minor units.
        /// </summary>
        private async Task<string> GetPaytrailAmountAsync(long amountMinor)
        {
            // The minor-unit value and its formatted string are both passed to LogDebugAsync, so
            // the amount sent can be checked against the source value.
            var amount = PaytrailAmount.Format(amountMinor);
            await LogDebugAsync($"Paytrail amount passed: {amountMinor} minor units (={amount})");
            return amount;
        }

        private async Task<string> GetFormattedOrderTotalAsync(IList<ShoppingCartItem> cart,
            Customer customer, int storeId, decimal orderTotal, string currencyCode)
        {
            // The total is converted to minor units and then back to a formatted string; the cart
            // and customer are used only in the log line.
            var orderTotalMinor = PaytrailAmount.ToMinor(orderTotal);
            await LogDebugAsync(
                $"Paytrail order total calculated: {orderTotal:0.00} {currencyCode} ({orderTotalMinor} minor units) for customer {customer?.Id}, store {storeId}, {cart?.Count ?? 0} cart item(s).");
            return await GetPaytrailAmountAsync(orderTotalMinor);
        }

        private async Task<PaytrailAddress> PreparePaytrailAddressAsync(Address address)
        {
            if (address == null)
            {
                return null;
            }

            // Either lookup may return null, which leaves County or Country unset in the address
            // rather than failing.
            var country = await _countryService.GetCountryByAddressAsync(address);
            var stateProvince = await _stateProvinceService.GetStateProvinceByAddressAsync(address);

            return new PaytrailAddress
            {
                StreetAddress = address.Address1,
                PostalCode = address.ZipPostalCode,
                City = address.City,
                County = stateProvince?.Name,
                Country = country?.TwoLetterIsoCode
            };
        }

        #endregion
    }
}
