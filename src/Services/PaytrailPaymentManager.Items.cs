/*
 * Chooses and builds the item lines of a Paytrail create-payment request, books Paytrail refunds
 * in Nop, and maps a Nop address to a Paytrail address. BuildItemsAsync sets request.Items and
 * transaction.ItemsMode together: None when items are off, Summary when there is no snapshot, when
 * PayPal would get negative lines or when building fails, and Detailed otherwise.
 * BuildSummaryItems gives the single summary line used in those fallbacks and in the
 * create-payment retry. RefundOfflineAsync marks a refund as booked only once Nop has handled the
 * money.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain.Api;
using MelveVo.Plugin.Payments.PaytrailPayment.Helpers;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Services;

public partial class PaytrailPaymentManager : IPaytrailPaymentManager
{
    public async Task BuildItemsAsync(PaytrailTransaction transaction, PaytrailCartSnapshot snapshot,
        string summaryText, PaytrailPaymentSettings settings, PaytrailCreatePaymentRequest request, decimal rate, string providerId)
    {
        // With items switched off, no item list is sent at all, so the request holds null rather
        // than an empty list.
        if (!settings.SendItems)
        {
            request.Items = null;
            transaction.ItemsMode = PaytrailItemsMode.None;
            return;
        }

        if (snapshot == null)
        {
            // BuildSummaryItems is called with a null snapshot here, so the VAT rate comes from
            // DominantVatMinor's handling of null.
            request.Items = BuildSummaryItems(transaction, snapshot, summaryText);
            transaction.ItemsMode = PaytrailItemsMode.Summary;
            return;
        }

        List<PaytrailItem> items;
        try
        {
            // Lines are scaled with the rate so they add up to the transaction amount;
            // discountDiff reports the cents left over after the last adjustment.
            items = PaytrailItemBuilder.Build(snapshot, rate, transaction.Amount, out var discountDiff);
            // Only a leftover of more than one minor unit is logged, and only in debug mode.
            if (_debugMode && Math.Abs(discountDiff) > 1)
                await LogDebugAsync(
                    $"Paytrail item '{snapshot.Label}' misses last net diff {discountDiff}c, target {transaction.Amount}c.");

            // For PayPal, any negative line, such as a discount, makes the whole list fall back to
            // a summary line.
            if (string.Equals(providerId, PaytrailCodes.ProviderPayPal,
                    StringComparison.OrdinalIgnoreCase) && PaytrailItemBuilder.HasNegative(items))
            {
                request.Items = BuildSummaryItems(transaction, snapshot, summaryText);
                transaction.ItemsMode = PaytrailItemsMode.Summary;
                return;
            }

            request.Items = items;
            transaction.ItemsMode = PaytrailItemsMode.Detailed;
        }
        catch (Exception exception)
        {
            // Any build error is logged as a warning and the payment goes on with a summary line,
            // so item problems never stop the payment.
            await _logger.WarningAsync(
                $"Paytrail items were disabled for order {snapshot.Label}, payment create continues without them. {exception.Message}",
                exception);

            request.Items = BuildSummaryItems(transaction, snapshot, summaryText);
            transaction.ItemsMode = PaytrailItemsMode.Summary;
        }
    }

    /// <summary>
    /// The one-line item list: the whole amount as a summary line with the cart's dominant VAT rate.
    /// </summary>
    private static List<PaytrailItem> BuildSummaryItems(PaytrailTransaction transaction, PaytrailCartSnapshot snapshot, string summaryText)
    {
        return new List<PaytrailItem>
        {
            PaytrailItemBuilder.Summary(transaction.Amount, PaytrailItemBuilder.DominantVatMinor(snapshot), summaryText)
        };
    }

    public async Task RefundOfflineAsync(PaytrailRefund refund)
    {
        // A refund whose order cannot be found is left as it is, still unbooked.
        var order = await _orderService.GetOrderByIdAsync(refund.OrderId);
        if (order == null)
            return;

        var euros = PaytrailAmount.Format(refund.Amount, PaytrailDefaults.Currency);
        var value = refund.AmountPrimary;
        // A full refund is used when the refund equals the remaining balance within a cent. For
        // example, total 100, already refunded 40 and refund 60 gives 0. A refund of 20 instead
        // goes to the partial branch.
        if (Math.Abs(order.OrderTotal - order.RefundedAmount - value) < 0.01M && _paymentService.CanRefundOffline(order))
        {
            await _paymentService.RefundOfflineAsync(order);
            await SaveOrderNoteAsync(order, $"{refund.RefundStamp} refund of {euros} accepted at Paytrail.");
        }
        else if (value > 0 && _paymentService.CanPartiallyRefundOffline(order, value))
        {
            await _paymentService.PartiallyRefundOfflineAsync(order, value);
            await SaveOrderNoteAsync(order, $"{refund.RefundStamp} refund of {euros} accepted at Paytrail, order set to {value.ToString("F2")}.");
        }
        else
        {
            // When Nop cannot refund the order, only a customer-visible note is added and the
            // refund stays unbooked.
            await SaveOrderNoteAsync(order,
                $"{refund.RefundStamp} refund of {euros} accepted at Paytrail. No matching gateway refund in Nop, it is {order.PaymentStatus}.",
                displayToCustomer: true);
            return;
        }

        // Only once the money has been handled in Nop
        refund.Booked = true;
        await _paytrailTransactionService.UpdateRefundAsync(refund);
    }

    public async Task<PaytrailAddress> CreatePaytrailAddressAsync(Address address)
    {
        if (address == null)
            return null;

        var country = address.CountryId.HasValue ? await _countryService.GetCountryByIdAsync(address.CountryId.Value) : null;
        // The country code is trimmed and upper-cased, so " fi " becomes "FI"; a missing country
        // gives an empty code.
        var countryCode = country?.TwoLetterIsoCode?.Trim().ToUpperInvariant() ?? "";

        var streetAddress = PaytrailTextHelper.Street(address.Address1, address.Address2);
        var postalCode = PaytrailTextHelper.PostalCode(address.ZipPostalCode);
        var city = PaytrailTextHelper.Truncate(address.City, PaytrailDefaults.CityMaxLength);

        // The whole address is dropped when street, postal code or city is missing or the country
        // code is not two letters long.
        if (streetAddress == null || postalCode == null || city == null || countryCode.Length != 2)
            return null;

        var stateProvince = address.StateProvinceId.HasValue
            ? await _stateProvinceService.GetStateProvinceByIdAsync(address.StateProvinceId.Value)
            : null;

        return new PaytrailAddress
        {
            StreetAddress = streetAddress,
            PostalCode = postalCode,
            City = city,
            County = PaytrailTextHelper.Truncate(stateProvince?.Name, PaytrailDefaults.CountyMaxLength),
            Country = countryCode
        };
    }
}
