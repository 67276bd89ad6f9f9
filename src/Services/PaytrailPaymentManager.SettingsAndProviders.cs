/*
 * Reads the per-store plugin settings and derives what Paytrail calls need from them. These are
 * credentials, callback URLs, the charge currency, the order amount in minor units, and payment
 * provider lists and names. Test mode replaces the store's own credentials with fixed test ones.
 * Provider lists come from the Paytrail client and are kept in the static cache.
 * GetOrderAmountAsync throws NopException for an unsupported currency or an amount that fails
 * validation. The checkout list, provider name and order selection lookups turn failures into
 * empty results or null.
 */
using System.Globalization;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain.Api;
using MelveVo.Plugin.Payments.PaytrailPayment.Helpers;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Services;

/// <inheritdoc cref="IPaytrailPaymentManager" />
public partial class PaytrailPaymentManager : IPaytrailPaymentManager
{
    #region Methods

    /// <inheritdoc />
    public virtual async Task<PaytrailPaymentSettings> LoadSettingsAsync(int storeId)
        => await _settingService.LoadSettingAsync<PaytrailPaymentSettings>(storeId);

    /// <inheritdoc />
    public virtual bool HasCredentials(PaytrailPaymentSettings settings)
    {
        if (settings is null)
            return false;

        // Test mode counts as configured even without a merchant id or secret key, because
        // GetCredentials then supplies the test pair.
        if (settings.TestMode)
            return true;

        return settings.MerchantId > 0 && !string.IsNullOrWhiteSpace(settings.SecretKey);
    }

    /// <inheritdoc />
    public virtual Domain.PaytrailCredentials GetCredentials(PaytrailPaymentSettings settings)
    {
        // Outside test mode the merchant id is formatted with the invariant culture and the secret
        // key is trimmed. Null settings still produce a credentials object, with the test flag
        // false.
        if (settings is not null && settings.TestMode)
            return new Domain.PaytrailCredentials(
                PaytrailDefaults.TestMerchantId.ToString(CultureInfo.InvariantCulture),
                PaytrailDefaults.TestSecretKey,
                true);

        return new Domain.PaytrailCredentials(
            (settings?.MerchantId ?? 0).ToString(CultureInfo.InvariantCulture),
            (settings?.SecretKey ?? string.Empty).Trim(),
            false);
    }

    /// <inheritdoc />
    public virtual PaytrailCallbackUrls GetCallbackUrls()
    {
        // The URLs are the store URL joined directly with the relative paths from
        // PaytrailDefaults, so their form depends on how GetStoreUrl ends.
        var baseUrl = GetStoreUrl();
        return new PaytrailCallbackUrls
        {
            Success = baseUrl + PaytrailDefaults.CallbackSuccessUrl,
            Cancel = baseUrl + PaytrailDefaults.CallbackCancelUrl
        };
    }

    /// <inheritdoc />
    public virtual PaytrailCallbackUrls GetRefundCallbackUrls()
    {
        var baseUrl = GetStoreUrl();
        return new PaytrailCallbackUrls
        {
            Success = baseUrl + PaytrailDefaults.RefundCallbackSuccessUrl,
            Cancel = baseUrl + PaytrailDefaults.RefundCallbackCancelUrl
        };
    }

    /// <inheritdoc />
    public virtual bool IsHttpsPublic(string url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
            return false;

        if (uri.Scheme != Uri.UriSchemeHttps)
            return false;

        return !uri.IsLoopback && !string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(uri.Host, "127.0.0.1", StringComparison.Ordinal);
    }

    /// <inheritdoc />
    public virtual async Task<Currency> GetChargeCurrencyAsync(PaytrailPaymentSettings settings, Currency workingCurrency)
    {
        // The primary store currency wins whenever it is supported. The customer's working
        // currency is used only in multi-currency mode. When neither applies, null is returned.
        var primaryStoreCurrency = await GetPrimaryStoreCurrencyAsync();
        if (primaryStoreCurrency is not null && IsSupportedCurrency(primaryStoreCurrency.CurrencyCode))
            return primaryStoreCurrency;

        //Multi-currency mode - the order is paid in customer currency
        if (settings.SupportMultiCurrency && workingCurrency is not null && IsSupportedCurrency(workingCurrency.CurrencyCode))
            return workingCurrency;

        return null;
    }

    /// <inheritdoc />
    public virtual async Task<(long amountMinor, decimal currencyRate)> GetOrderAmountAsync(Order order, PaytrailPaymentSettings settings)
    {
        ArgumentNullException.ThrowIfNull(order, nameof(order));

        var primaryStoreCurrency = await GetPrimaryStoreCurrencyAsync();
        decimal currencyRate;
        decimal amount;
        Currency chargeCurrency;

        // With a supported primary currency, the order total is charged as is at rate 1.
        if (primaryStoreCurrency is not null && IsSupportedCurrency(primaryStoreCurrency.CurrencyCode))
        {
            chargeCurrency = primaryStoreCurrency;
            currencyRate = decimal.One;
            amount = order.OrderTotal;
        }
        else if (settings.SupportMultiCurrency && IsSupportedCurrency(order.CustomerCurrencyCode))
        {
            // In multi-currency mode the charge currency is the plugin's fixed currency, and the
            // total is converted with the order's rate. For example, a total of 100 at rate 0.9
            // becomes 90 before rounding, and a rate of zero or less counts as 1.
            chargeCurrency = await _currencyService.GetCurrencyByCodeAsync(PaytrailDefaults.Currency);
            currencyRate = order.CurrencyRate > 0 ? order.CurrencyRate : decimal.One;
            amount = order.OrderTotal * currencyRate;
        }
        else
        {
            var message = await GetResourceAsync("Plugins.Payments.PaytrailPayment.UnsupportedCurrency");
            throw new NopException(string.Format(message, order.CustomerCurrencyCode ?? primaryStoreCurrency?.CurrencyCode));
        }

        // The amount is rounded in the charge currency before it is turned into minor units.
        // ValidateAmountAsync then checks the minor amount, and any error message is thrown as
        // NopException.
        amount = await RoundAmountAsync(amount, chargeCurrency);

        var amountMinor = PaytrailAmount.ToMinor(amount);

        if (_debugMode)
            await LogDebugAsync($"Paytrail VerboseDebug: order #{order.Id}, total={order.OrderTotal}, currency='{order.CustomerCurrencyCode}', rate={order.CurrencyRate}, multiCurrency={settings.SupportMultiCurrency}, chargeMinor={PaytrailAmount.Format(amountMinor, PaytrailDefaults.Currency)}, rate={currencyRate}");

        //verify that the amount can be charged
        var error = await ValidateAmountAsync(amountMinor);
        if (error is not null)
            throw new NopException(error);

        return (amountMinor, currencyRate);
    }

    /// <inheritdoc />
    public virtual bool IsProviderEnabled(PaytrailPaymentSettings settings, string providerId)
    {
        // An empty provider id is never enabled, while an empty setting enables every provider.
        // Entries may be separated by commas, semicolons or spaces and are compared
        // case-insensitively, so the id "OP" matches a list entry "op".
        if (string.IsNullOrWhiteSpace(providerId))
            return false;

        //an empty list means that all providers are offered
        if (string.IsNullOrWhiteSpace(settings?.EnabledProviders))
            return true;

        return settings.EnabledProviders
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Any(id => string.Equals(id.Trim(), providerId.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <inheritdoc />
    public virtual async Task<PaytrailGroupedProvidersResponse> GetCheckoutProvidersAsync(PaytrailPaymentSettings settings, long amountMinor, string language)
    {
        if (!HasCredentials(settings))
            return new PaytrailGroupedProvidersResponse();

        try
        {
            var credentials = GetCredentials(settings);
            // The cache key holds the account, the language (or "any") and the amount, so each
            // amount is cached separately. An amount of zero or less is sent as null.
            var cacheKey = PrepareCacheKey(PaytrailDefaults.ProvidersCacheKey, new object[] { credentials.Account, language ?? "any", amountMinor });
            var response = await _staticCacheManager.GetAsync(cacheKey, async () =>
                await _client.GetGroupedProvidersAsync(credentials, amountMinor > 0 ? amountMinor : null, language));

            if (_debugMode)
                await LogDebugAsync($"Paytrail VerboseDebug: payment methods loaded {PaytrailAmount.Format(amountMinor, PaytrailDefaults.Currency)} ({language}): {string.Join(", ", (response?.Providers ?? new List<PaytrailProvider>()).Select(p => p.Id).Distinct())}");

            return response ?? new PaytrailGroupedProvidersResponse();
        }
        catch (Exception ex)
        {
            await _logger.WarningAsync($"Paytrail payment methods could not be loaded: {ex.Message}", ex);
            return new PaytrailGroupedProvidersResponse();
        }
    }

    /// <inheritdoc />
    public virtual async Task<IList<PaytrailProvider>> GetAllProvidersAsync(PaytrailPaymentSettings settings)
    {
        // Unlike the checkout lookup, this call is neither cached nor guarded, so client
        // exceptions reach the caller.
        if (!HasCredentials(settings))
            return new List<PaytrailProvider>();

        var credentials = GetCredentials(settings);
        return await _client.GetProvidersAsync(credentials, null);
    }

    /// <inheritdoc />
    public virtual async Task<string> GetProviderNameAsync(int storeId, string providerId, int languageId)
    {
        if (string.IsNullOrWhiteSpace(providerId))
            return null;

        try
        {
            var settings = await LoadSettingsAsync(storeId);
            if (!HasCredentials(settings))
                return null;

            var credentials = GetCredentials(settings);
            var cacheKey = PrepareCacheKey(PaytrailDefaults.AllProvidersCacheKey, new object[] { credentials.Account });
            // The full provider list is cached per account. The inner catch logs and rethrows, and
            // the outer catch turns every failure into null.
            var providers = await _staticCacheManager.GetAsync(cacheKey, async () =>
            {
                try
                {
                    return (await _client.GetProvidersAsync(credentials, null)).ToList();
                }
                catch (Exception ex)
                {
                    await _logger.WarningAsync($"Paytrail payment method names could not be loaded: {ex.Message}", ex);
                    throw;
                }
            });

            // Providers with the same id but different names are joined with " / ". Names that
            // differ only in case are listed once.
            var names = (providers ?? new List<PaytrailProvider>())
                .Where(p => string.Equals(p.Id, providerId.Trim(), StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(p.Name))
                .Select(p => p.Name.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            return names.Any() ? string.Join(" / ", names) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <inheritdoc />
    public virtual string GetSelectionFromOrder(Order order)
    {
        if (order is null || string.IsNullOrWhiteSpace(order.CustomValuesXml))
            return null;

        try
        {
            var customValues = new CustomValues();
            customValues.FillByXml(order.CustomValuesXml);

            // Only a value that PaytrailTextHelper.IsProviderId accepts is returned. A missing
            // entry or XML that cannot be parsed gives null.
            var value = customValues.FirstOrDefault(v => string.Equals(v.Name, PaytrailDefaults.ProviderCustomValue, StringComparison.OrdinalIgnoreCase))?.Value?.ToString()?.Trim();
            return PaytrailTextHelper.IsProviderId(value) ? value : null;
        }
        catch
        {
            return null;
        }
    }

    /// <inheritdoc />
    public virtual PaytrailProvider GetChosenProvider(PaytrailCreatePaymentResponse response, PaytrailTransaction transaction)
    {
        if (response?.Providers is null || string.IsNullOrWhiteSpace(transaction?.ProviderId))
            return null;

        // The first provider whose id matches case-insensitively and whose URL passes IsHttpsUrl
        // is chosen, so a matching provider without an https URL is skipped.
        return response.Providers
            .FirstOrDefault(p => p is not null && string.Equals(p.Id, transaction.ProviderId, StringComparison.OrdinalIgnoreCase) && PaytrailTextHelper.IsHttpsUrl(p.Url));
    }

    #endregion
}
