/*
 * Builds a fingerprint from the customer's cart and the checkout choices stored as customer
 * attributes, and records the outcome of a Paytrail refund on the local transaction and the order.
 * The fingerprint reads the selected payment method, shipping option, pickup point, coupon codes
 * and reward points flag. It passes these, together with the cart lines, address ids, total and
 * currency, to PaytrailCartFingerprint.Compute. The refund step reads the transaction again before
 * writing, then branches on whether the refund reached Paytrail.
 */
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using MelveVo.Plugin.Payments.PaytrailPayment.Helpers;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Tax;
using Address = Nop.Core.Domain.Common.Address;
using ShippingOption = Nop.Core.Domain.Shipping.ShippingOption;
using DomainShoppingCartItem = Nop.Core.Domain.Orders.ShoppingCartItem;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Services;

/// <summary>
/// Paytrail Payment manager
/// </summary>
public partial class PaytrailPaymentManager : IPaytrailPaymentManager
{
    public async Task<string> PrepareCartFingerprintAsync(Customer customer, int storeId,
        IList<DomainShoppingCartItem> cart, decimal orderTotal, string currencyCode)
    {
        // The payment method, shipping option, pickup point and reward points flag are read for
        // this store; the two coupon attributes below are read without a store id.
        var paymentMethodSystemName = await _genericAttributeService
            .GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute,
                storeId);

        var shippingOption = await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer,
            NopCustomerDefaults.SelectedShippingOptionAttribute, storeId);

        var pickupPoint = await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer,
            NopCustomerDefaults.SelectedPickupPointAttribute, storeId);

        var discountCode = await _genericAttributeService
            .GetAttributeAsync<string>(customer, NopCustomerDefaults.DiscountCouponCodeAttribute);

        var giftCardCouponCode = await _genericAttributeService
            .GetAttributeAsync<string>(customer, NopCustomerDefaults.GiftCardCouponCodesAttribute);

        // The separator keeps the two codes apart: an empty discount code with gift code X gives
        // "" + separator + "X", which differs from X as a discount code with no gift code.
        var discountAndGiftCardCode =
            discountCode + PaytrailDefaults.FingerprintSeparator + giftCardCouponCode;

        var useRewardPoints = await _genericAttributeService.GetAttributeAsync<bool>(customer,
            NopCustomerDefaults.UseRewardPointsDuringCheckoutAttribute, storeId);

        // Each cart line adds its product id, attribute XML, quantity, customer-entered price and
        // rental dates. A missing shipping option or pickup point becomes an empty string, and the
        // shipping name is joined with its rate method so the same name from two methods gives
        // different input.
        return PaytrailCartFingerprint.Compute(
            cart.Select(
                sci => new PaytrailCartFingerprint.Item(
                    sci.ProductId,
                    sci.AttributesXml,
                    sci.Quantity,
                    sci.CustomerEnteredPrice,
                    sci.RentalStartDateUtc,
                    sci.RentalEndDateUtc)),
            paymentMethodSystemName,
            shippingOption is null
                ? ""
                : shippingOption.Name
                     + PaytrailDefaults.FingerprintSeparator
                     + shippingOption.ShippingRateComputationMethodSystemName,
            pickupPoint is null
                ? ""
                : pickupPoint.Id
                     + PaytrailDefaults.FingerprintSeparator
                     + pickupPoint.ProviderSystemName,
            customer.BillingAddressId, customer.ShippingAddressId,
            discountAndGiftCardCode, useRewardPoints, orderTotal,
            currencyCode);
    }

    /// <summary>
    /// Reconcile a transaction with a Paytrail refund result: update the
    /// local transaction, write an audit note onto the order, and (on failure) log a
    /// system error so the admin sees it.
    /// </summary>
    public async Task ApplyRefundResultAsync(PaytrailRefund refund, PaytrailTransaction transaction,
        bool completed, Order order = null)
    {
        // The amount is formatted once and reused in the log, the order note and the error reason.
        var amount = PaytrailAmount.Format(refund.Amount);

        // The caller's copy is replaced by a fresh read so that a status written in the meantime
        // is not overwritten; that read may return null, which the later steps check.
        if (transaction is not null)
        {
            //re-fetch so a stale in-memory copy isn't written back
            transaction = await _paytrailTransactionService.GetTransactionByIdAsync(transaction.Id);
        }

        if (completed)
        {
            //reached the provider - record it
            if (transaction is not null && transaction.Status != PaytrailTransactionStatus.Refunded)
            {
                // A transaction already Refunded keeps its note, so a repeated success call does
                // not rewrite it, but the log and the order note are still written each time.
                transaction.Status = PaytrailTransactionStatus.Refunded;
                transaction.Note =
                    $"Refunded — refund {refund.RefundStamp} sent to Paytrail; " +
                    "awaiting provider confirmation.";

                await _paytrailTransactionService.UpdateTransactionAsync(transaction);
            }

            await LogDebugAsync(
                $"Paytrail refund {refund.RefundStamp} for {amount} (transaction " +
                $"{refund.PaytrailTransactionId}) sent to Paytrail.");

            if (order is not null)
            {
                await SaveOrderNoteAsync(order,
                    $"Paytrail refund requested. Refund stamp: {refund.RefundStamp}, amount: " +
                    $"{amount}, Paytrail transaction: {refund.PaytrailTransactionId}. " +
                    "Awaiting confirmation from Paytrail.");
            }
        }
        else
        {
            //never reached the provider
            if (transaction is not null && transaction.Status == PaytrailTransactionStatus.Refunded)
            {
                // Only a transaction marked Refunded is rolled back. One linked to an order goes
                // back to Paid, and one without an order becomes OrderFailed.
                transaction.Status = transaction.OrderId > 0
                    ? PaytrailTransactionStatus.Paid
                    : PaytrailTransactionStatus.OrderFailed;

                // For example, with a MaxOrderAttempts of 3 and 1 attempt recorded, OrderAttempts
                // becomes 3, while a higher count is kept.
                if (transaction.Status == PaytrailTransactionStatus.OrderFailed)
                {
                    //make sure nothing auto-retries into a premature order/fulfilment
                    transaction.OrderAttempts = Math.Max(transaction.OrderAttempts,
                        PaytrailDefaults.MaxOrderAttempts);
                }

                transaction.Note =
                    $"Refund {refund.RefundStamp} failed to send to Paytrail; recovered status preserved " +
                    "from before the attempt (see note).";

                await _paytrailTransactionService.UpdateTransactionAsync(transaction);
            }

            // The failure is logged as a system error whether or not a transaction or order was
            // given; the order note is added only when an order is passed.
            var reason = $"Paytrail refund {refund.RefundStamp} for {amount} (transaction " +
                         $"{refund.PaytrailTransactionId}) failed to send to Paytrail; order left " +
                         "active. Sort out the outstanding payment with the customer, then retry or cancel.";

            await _logger.ErrorAsync(reason);

            if (order is not null)
                await SaveOrderNoteAsync(order, reason);
        }
    }
}
