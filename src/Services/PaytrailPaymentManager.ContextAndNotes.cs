/*
 * Holds shared steps of the Paytrail payment manager: rounding an amount to two decimals, running
 * an action as a given customer with the order's language and currency made current, recording the
 * payment provider as an order custom value, and writing a multi-line transaction note.
 * ExecuteWithPluginContextAsync swaps the work context's customer for the duration of the action
 * and puts the previous one back in its finally block. The reference writer reloads the order by
 * id before changing it, and the transaction note is handed on to the plain SaveOrderNoteAsync
 * overload with no error logging and no customer display.
 */
using System.Text;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using MelveVo.Plugin.Payments.PaytrailPayment.Helpers;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Services;

public partial class PaytrailPaymentManager : IPaytrailPaymentManager {
    /// <summary>
    /// The currency's own rounding runs first only when the store rounds during calculation and a
    /// currency is given. The result is always rounded to two decimals with midpoints away from
    /// zero, so 12.345 becomes 12.35 and -12.345 becomes -12.35.
    /// </summary>
    public async Task<decimal> RoundAmountAsync(decimal amount, Currency currency){
        if (_orderSettings.RoundPricesDuringCalculation && currency != null)
            amount = await _priceFormatter.RoundPriceAsync(amount, currency);
        return Math.Round(amount, 2, MidpointRounding.AwayFromZero);
    }

    private async Task<T> ExecuteWithPluginContextAsync<T>(Customer customer, int languageId, int currencyId, Func<Task<T>> action){
        Customer previousCustomer = await _workContext.GetCurrentCustomerAsync();
        // The customer is switched, and later restored, only when there is no current customer or
        // it differs from the target. When the target is already current, nothing is swapped.
        bool restoreCustomer = previousCustomer == null || previousCustomer.Id != customer.Id;

        try{
            if (restoreCustomer)
                await _workContext.SetCurrentCustomerAsync(customer);

            Customer currentCustomer = await _workContext.GetCurrentCustomerAsync();
            // Language and currency change only when the target customer is really current. Each
            // is skipped when its id is 0 or less, unknown, unpublished or already the customer's
            // own.
            if (currentCustomer != null && currentCustomer.Id == customer.Id){
                if (languageId > 0){
                    Language orderLanguage = await _languageService.GetLanguageByIdAsync(languageId);
                    if (orderLanguage != null && orderLanguage.Published && currentCustomer.LanguageId != orderLanguage.Id)
                        await _workContext.SetWorkingLanguageAsync(orderLanguage);
                }

                if (currencyId > 0){
                    Currency orderCurrency = await _currencyService.GetCurrencyByIdAsync(currencyId);
                    if (orderCurrency != null && orderCurrency.Published && currentCustomer.CurrencyId != orderCurrency.Id)
                        await _workContext.SetWorkingCurrencyAsync(orderCurrency);
                }
            }

            return await action();
        } finally{
            // Only the customer is put back here, and only when there was a previous one to
            // restore.
            if (restoreCustomer && previousCustomer != null)
                await _workContext.SetCurrentCustomerAsync(previousCustomer);
        }
    }

    public async Task SaveOrderReferenceAsync(Order order, string providerName){
        if (string.IsNullOrWhiteSpace(providerName))
            return;

        // The order is reloaded so the custom values are read from, and written back to, the
        // stored copy rather than the caller's instance.
        order = await _orderService.GetOrderByIdAsync(order.Id);
        CustomValues customValues = new CustomValues();
        customValues.FillByXml(order.CustomValuesXml, false);
        string customName = await GetResourceAsync("Plugins.MelveVo.Payments.Paytrail.Fields.PaymentProvider");

        // A blank localized label falls back to a fixed English name.
        if (string.IsNullOrWhiteSpace(customName))
            customName = "Payment provider";

        // An existing entry under that label is kept, so the first provider recorded wins and
        // later calls change nothing.
        if (customValues.Any(c => c.Name == customName))
            return;

        customValues[customName] = providerName;
        order.CustomValuesXml = customValues.SerializeToXml();
        await _orderService.UpdateOrderAsync(order);
    }

    public async Task SaveOrderNoteAsync(Order order, PaytrailTransaction transaction, string providerName, string source, PaytrailPaymentSettings settings){
        StringBuilder note = new StringBuilder();
        note.AppendLine(PluginLog.SystemName);
        note.AppendLine($"Mode: {transaction.Mode}");
        note.AppendLine($"ReferenceNo: {transaction.Stamp}");
        note.AppendLine($"Paytrail transaction: {transaction.PaytrailTransactionId}");
        note.AppendLine($"Reference: {transaction.Reference}");
        note.AppendLine($"Amount: {PaytrailAmount.Format(transaction.Amount, PaytrailDefaults.Currency)}");
        // The " via provider" suffix is added only when a provider name is given.
        note.AppendLine($"State: {transaction.Status}{(string.IsNullOrWhiteSpace(providerName) ? "" : $" via {providerName}")}");
        note.AppendLine($"Items: {transaction.ItemsMode}");
        note.AppendLine($"Source: {source}");

        if (settings.TestMode)
            note.AppendLine("Test mode");

        await SaveOrderNoteAsync(order, note.ToString(), false, false);
    }
}
