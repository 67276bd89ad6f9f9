/*
 * Checks a shopping cart before a Paytrail checkout and turns it into a charge quote.
 * GetCartWarningsAsync gathers localized warnings about the cart, its items, minimum order
 * amounts, billing email and shipping selection. BuildCartQuoteAsync stores this plugin as the
 * customer's selected payment method, converts the cart total into the charge currency, rounds and
 * validates it, and adds a cart fingerprint, an optional invoice snapshot and an OrderGuid. The
 * OrderGuid is reused from a recent transaction with the same fingerprint when no order has been
 * placed for it yet, so repeated quotes for an unchanged cart share one session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using MelveVo.Plugin.Payments.PaytrailPayment.Helpers;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Services;

public partial class PaytrailPaymentManager : IPaytrailPaymentManager
{
    /// <summary>
    /// Returns an empty list when nothing blocks payment. An empty cart or an unusable total
    /// returns a single warning at once, because the later checks need items and a total to work
    /// on. The settings parameter is accepted for the interface and not read here.
    /// </summary>
    public virtual async Task<IList<string>> GetCartWarningsAsync(IList<ShoppingCartItem> cart, Customer customer, Store store, PaytrailPaymentSettings settings)
    {
        var warnings = new List<string>();

        if (cart == null || !cart.Any())
        {
            warnings.Add(await GetResourceAsync("Shopping cart is empty."));
            return warnings;
        }

        // The total includes the payment method's additional fee, matching what
        // BuildCartQuoteAsync charges. A null total is treated the same as a zero or negative one.
        var orderTotal = (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, usePaymentMethodAdditionalFee: true)).shoppingCartTotal;
        if (!orderTotal.HasValue || orderTotal.Value <= decimal.Zero)
        {
            warnings.Add(await GetResourceAsync("Invalid order total."));
            return warnings;
        }

        // Checkout attributes are stored per store, so the store id is needed to validate the
        // selection the customer made in this store.
        var checkoutAttributes = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, store.Id);
        warnings.AddRange(await _shoppingCartService.GetShoppingCartWarningsAsync(cart, checkoutAttributes, validateCheckoutAttributes: true));

        // Each line is validated again with its stored attributes, entered price, rental dates and
        // quantity, so a change such as stock or price since the item was added shows up here.
        foreach (var sci in cart)
        {
            var product = await _productService.GetProductByIdAsync(sci.ProductId);
            warnings.AddRange(await _shoppingCartService.GetShoppingCartItemWarningsAsync(
                customer, sci.ShoppingCartType, product, store.Id,
                sci.AttributesXml, sci.CustomerEnteredPrice,
                sci.RentalStartDateUtc, sci.RentalEndDateUtc, sci.Quantity,
                false, sci.Id,
                true, true, true, true, true));
        }

        var workingCurrency = await _workContext.GetWorkingCurrencyAsync();

        if (!await _orderProcessingService.ValidateMinOrderSubtotalAmountAsync(cart))
        {
            // The configured minimum is kept in the primary store currency and is converted to the
            // working currency only so that the warning shows it in the customer's currency.
            var minOrderSubtotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderSubtotalAmount, workingCurrency);
            warnings.Add(string.Format(await GetResourceAsync("The minimum order subtotal amount is {0}"),
                await _priceFormatter.FormatPriceAsync(minOrderSubtotalAmount, true, false)));
        }

        if (!await _orderProcessingService.ValidateMinOrderTotalAmountAsync(cart))
        {
            var minOrderTotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderTotalAmount, workingCurrency);
            warnings.Add(string.Format(await GetResourceAsync("The minimum order total amount is {0}"),
                await _priceFormatter.FormatPriceAsync(minOrderTotalAmount, true, false)));
        }

        // A missing billing address and an unusable email give different warnings. The email check
        // passes when PaytrailTextHelper.PickEmail returns a non-null value from either the
        // billing address email or the account email.
        var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
        if (billingAddress == null)
        {
            warnings.Add(await GetResourceAsync("Billing address is not provided."));
        }
        else if (PaytrailTextHelper.PickEmail(billingAddress.Email, customer.Email) == null)
        {
            warnings.Add(await GetResourceAsync("Please enter valid billing email."));
        }

        // Only carts that need shipping are checked. A stored pickup point is enough only while
        // pickup in store is enabled; otherwise both a shipping address and a selected shipping
        // option must exist.
        if (await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart))
        {
            var pickupPoint = await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, store.Id);
            if (!_shippingSettings.AllowPickupInStore || pickupPoint == null)
            {
                var shippingAddress = await _customerService.GetCustomerShippingAddressAsync(customer);
                var shippingOption = await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, store.Id);
                if (shippingAddress == null || shippingOption == null)
                {
                    warnings.Add(await GetResourceAsync("Shipping address or option is not selected."));
                }
            }
        }

        // Blank strings are dropped, and identical messages, such as the same item warning raised
        // by two cart lines, are reduced to one.
        return warnings.Where(w => !string.IsNullOrWhiteSpace(w)).Distinct().ToList();
    }

    /// <summary>
    /// Unlike GetCartWarningsAsync, failures are reported by throwing NopException. The selected
    /// payment method attribute is saved before any check, so it stays set even when the quote
    /// fails.
    /// </summary>
    public virtual async Task<PaytrailCartQuote> BuildCartQuoteAsync(IList<ShoppingCartItem> cart, Customer customer, Store store, PaytrailPaymentSettings settings)
    {
        // A null settings argument is replaced by the store's saved settings, which are read later
        // for SendItems.
        settings ??= await LoadSettingsAsync(store.Id);

        // Saved before the total is computed because the total calculation looks up the customer's
        // selected payment method to add its additional fee.
        await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);

        var (total, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, usePaymentMethodAdditionalFee: true);
        if (!total.HasValue || total.Value <= decimal.Zero)
        {
            throw new NopException(await GetResourceAsync("Invalid order total."));
        }

        var language = await _workContext.GetWorkingLanguageAsync();
        var workingCurrency = await _workContext.GetWorkingCurrencyAsync();
        var loggedInCurrentCustomer = await _workContext.GetCurrentCustomerAsync();
        // The work context values are set again only when the quoted customer is the signed-in
        // customer and that customer's stored language or currency id differs from the working
        // one.
        if (loggedInCurrentCustomer != null && loggedInCurrentCustomer.Id == customer.Id)
        {
            if (language != null && loggedInCurrentCustomer.LanguageId != language.Id)
            {
                await _workContext.SetWorkingLanguageAsync(language);
            }

            if (workingCurrency != null && loggedInCurrentCustomer.CurrencyId != workingCurrency.Id)
            {
                await _workContext.SetWorkingCurrencyAsync(workingCurrency);
            }
        }

        // GetChargeCurrencyAsync decides from the settings and the working currency which currency
        // is charged. A null result means the quote cannot be charged, and the error names the
        // working currency code.
        var currency = await GetChargeCurrencyAsync(settings, workingCurrency);
        if (currency == null)
        {
            throw new NopException(string.Format(await GetResourceAsync("Currency '{0}' is not a supported Paytrail charge currency."),
                workingCurrency?.CurrencyCode));
        }

        var primaryCurrency = await GetPrimaryCurrencyAsync()
            ?? throw new NopException("Primary store currency is not configured.");

        // The cart total is in the primary store currency, so it is converted only when a
        // different currency is charged.
        var chargeTotal = currency.Id == primaryCurrency.Id
            ? total.Value
            : await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(total.Value, currency);

        // The rate is relative to the primary currency. For example, a primary rate of 1 and a
        // charge currency rate of 1.1 give 1.1. A primary rate of zero or below falls back to 1 so
        // the division is never done.
        var rate = currency.Id == primaryCurrency.Id || primaryCurrency.Rate <= decimal.Zero
            ? decimal.One
            : currency.Rate / primaryCurrency.Rate;

        // Rounding comes before the conversion to minor units, so the amount that is validated and
        // quoted is the rounded charge total.
        chargeTotal = await RoundAmountAsync(chargeTotal, currency);

        var amountMinor = PaytrailAmount.ToMinor(chargeTotal);
        var amountError = await ValidateAmountAsync(amountMinor);
        if (amountError != null)
        {
            throw new NopException(amountError);
        }

        // OrderTotal keeps the unconverted primary-currency total, while AmountMinor holds the
        // charge amount. CurrencyCode and the fingerprint use the fixed PaytrailDefaults.Currency
        // value. A null language or currency gives an id of 0.
        var quote = new PaytrailCartQuote
        {
            OrderTotal = total.Value,
            AmountMinor = amountMinor,
            Currency = currency,
            CurrencyCode = PaytrailDefaults.Currency,
            Rate = rate,
            Fingerprint = await PrepareCartFingerprintAsync(customer, store.Id, cart, total.Value, PaytrailDefaults.Currency),
            LanguageId = language?.Id ?? 0,
            CurrencyId = workingCurrency?.Id ?? 0,
            Language = PaytrailLanguageHelper.Map(language?.LanguageCulture)
        };

        // A snapshot that cannot be built is logged as a warning, and the quote continues without
        // one.
        if (settings.SendItems)
        {
            try
            {
                quote.Snapshot = await PrepareSnapshotForCartAsync(cart, customer, store, quote.LanguageId, quote.CurrencyCode);
            }
            catch (Exception ex)
            {
                await _logger.WarningAsync($"Paytrail session: invoice snapshot skipped (customer {customer.Id}, cart changed): {ex.Message}", ex, null);
                quote.Snapshot = null;
            }
        }

        // Only transactions newer than OrderGuidReuseMinutes, for the same customer, store and
        // cart fingerprint, are candidates for reuse.
        var reusableTransaction = await _paytrailTransactionService.GetReusableAfterPaymentTransactionAsync(
            customer.Id,
            store.Id,
            quote.Fingerprint,
            DateTime.UtcNow.AddMinutes(-PaytrailDefaults.OrderGuidReuseMinutes));

        // An OrderGuid that already belongs to a placed order cannot be reused; start a fresh session.
        if (reusableTransaction != null && await _orderService.GetOrderByGuidAsync(reusableTransaction.OrderGuid) != null)
        {
            reusableTransaction = null;
        }

        // A new Guid is made when nothing can be reused, and Reused tells the caller which case
        // applied.
        quote.OrderGuid = reusableTransaction?.OrderGuid ?? Guid.NewGuid();
        quote.Reused = reusableTransaction != null;

        if (_debugMode)
        {
            // Logged only in debug mode, with both the primary-currency total and the formatted
            // charge amount, so conversion and rounding can be traced.
            await LogDebugAsync($"PaytrailCheckout: quote customer={customer.Id} store={store.Id} total={total.Value} {primaryCurrency.CurrencyCode} chargeAmount={PaytrailAmount.Format(quote.AmountMinor, PaytrailDefaults.Currency)} rate={rate} sendItems={settings.SendItems} lang={quote.Language} fp={quote.Fingerprint} guid={quote.OrderGuid} reused={quote.Reused} snapshot={quote.Snapshot != null}");
        }

        return quote;
    }
}
