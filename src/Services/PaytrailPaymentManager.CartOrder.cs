/*
 * Places the store order for a Paytrail transaction, fetches a payment's state from the Paytrail
 * API, and resolves a transaction's order and its charge amount in minor units. Order placement is
 * keyed by the transaction's order guid and runs inside the transaction's customer, language and
 * currency context.
 */
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain.Api;
using MelveVo.Plugin.Payments.PaytrailPayment.Helpers;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Services;

/// <summary>
/// Represents the plugin service
/// </summary>
public partial class PaytrailPaymentManager : IPaytrailPaymentManager
{
    public async Task<(Order Order, IList<string> Warnings, bool CartChanged)> PaytrailPlaceCartOrderAsync(PaytrailTransaction transaction)
    {
        var warnings = new List<string>();

        // An order that already exists with this guid is returned as is, with no warnings and no
        // cart change, so a repeated call does not place a second order.
        var existingOrder = await this._orderService.GetOrderByGuidAsync(transaction.OrderGuid);
        if (existingOrder is not null)
            return (existingOrder, warnings, false);

        var customer = await this._customerService.GetCustomerByIdAsync(transaction.CustomerId);
        if (customer is null || customer.Deleted)
        {
            var notFound = await GetResourceAsync("ZENDATRA.Paytrail.Checkout.CustomerNotFound");
            // The resource text is a format string that takes the customer id.
            warnings.Add(string.Format(notFound, transaction.CustomerId));
            return (null, warnings, false);
        }

        // An unknown store id falls back to the current request's store.
        var store = await this._storeService.GetStoreByIdAsync(transaction.StoreId) ?? await this._storeContext.GetCurrentStoreAsync();
        var cartChanged = false;

        var order = await this.ExecuteWithPluginContextAsync<Order>(customer, transaction.LanguageId, transaction.CurrencyId, async () =>
        {
            var placed = await ProcessAndPlaceOrderAsync(customer, transaction, store, warnings);
            if (placed == null)
                return null;

            // cartChanged is set from inside the delegate. It is true when placement succeeded
            // with any warnings, and a failed placement leaves it false.
            cartChanged = warnings.Count > 0;
            return placed;
        });

        return (order, warnings, cartChanged);
    }

    public async Task<PaytrailPaymentData> PaytrailGetPaymentDataAsync(PaytrailTransaction transaction, string transactionId)
    {
        ArgumentNullException.ThrowIfNull(transaction);

        // A blank id argument falls back to the id stored on the transaction; a given id is
        // trimmed.
        transactionId = string.IsNullOrWhiteSpace(transactionId) ? transaction.PaytrailTransactionId : transactionId.Trim();
        if (string.IsNullOrWhiteSpace(transactionId))
            return null;

        var settings = await this.LoadSettingsAsync(transaction.StoreId);
        if (!this.HasCredentials(settings))
            return null;

        var paymentInfo = await this._client.GetPaymentAsync(this.GetCredentials(settings), transactionId);
        if (paymentInfo == null)
            return null;

        // Paytrail's stamp is trimmed, but the local stamp is compared as stored, ordinally. A
        // mismatch is logged and treated as no data.
        if (!string.Equals((paymentInfo.Stamp ?? "").Trim(), transaction.Stamp, StringComparison.Ordinal))
        {
            await this._logger.WarningAsync($"Paytrail payment with transaction id {transactionId} had unexpected stamp {paymentInfo.Stamp}; expected {transaction.Stamp}.");
            return null;
        }

        return new PaytrailPaymentData
        {
            Status = paymentInfo.Status,
            TransactionId = string.IsNullOrWhiteSpace(paymentInfo.TransactionId) ? transactionId : paymentInfo.TransactionId,
            Amount = paymentInfo.Amount,
            Provider = paymentInfo.Provider,
            Reference = paymentInfo.Reference,
            Stamp = paymentInfo.Stamp,
            Origin = "API"
        };
    }

    private async Task<Order> GetTransactionOrderAsync(PaytrailTransaction transaction)
    {
        // A positive OrderId is tried first; if it is zero or finds nothing, the order guid is
        // tried.
        return (transaction.OrderId <= 0 ? null : await this._orderService.GetOrderByIdAsync(transaction.OrderId)) ?? await this._orderService.GetOrderByGuidAsync(transaction.OrderGuid);
    }

    private async Task<long> GetOrderAmountInMinorUnitsAsync(PaytrailTransaction transaction, Order order)
    {
        var currency = await GetPrimaryStoreCurrencyAsync();
        var chargeCurrency = await this._currencyService.GetCurrencyByCodeAsync(PaytrailDefaults.Currency) ?? currency;

        var amount = order.OrderTotal;

        if (!IsSupportedCurrency(currency?.CurrencyCode))
        {
            // When the primary currency is not EUR, the rate is the order's rate if the customer
            // paid in EUR, else the transaction's rate, else 1. For a total of 100 with a rate of
            // 0.09, the amount is 9 before rounding.
            var rate = IsSupportedCurrency(order.CustomerCurrencyCode) && order.CurrencyRate > 0
                ? order.CurrencyRate
                : (transaction.CurrencyRate > 0 ? transaction.CurrencyRate : 1m);

            amount = amount * rate;
        }

        // Rounding uses the EUR currency when it exists, and the primary currency otherwise.
        amount = await RoundAmountAsync(amount, chargeCurrency);
        return PaytrailAmount.ToMinor(amount);
    }
}
