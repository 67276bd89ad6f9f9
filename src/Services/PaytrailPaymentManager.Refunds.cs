/*
 * Sends refunds for Paytrail payments through two entry points that share SendRefundAsync.
 * ProcessRefundAsync refunds a whole transaction automatically and marks it Refunded. RefundAsync
 * serves nopCommerce's admin refund for a full or partial amount. Both insert a refund record with
 * a new stamp and Unknown status before sending, then save the status Paytrail answered. The
 * refund callback can therefore find the record by stamp even when sending fails. A transport
 * failure leaves the status Unknown for the callback to settle, and any other exception sets it to
 * Rejected.
 */
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain.Api;
using MelveVo.Plugin.Payments.PaytrailPayment.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Http.Extensions;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Services
{
    /// <summary>
    /// Represents Paytrail payment manager implementation
    /// </summary>
    public partial class PaytrailPaymentManager : IPaytrailPaymentManager
    {
        #region Transactions

        /// <summary>
        /// Process the refund for the specified transaction
        /// </summary>
        /// <param name="transaction">Transaction</param>
        /// <param name="reason">Reason of the refund</param>
        /// <returns>True when a refund was started or is already completed or requested, otherwise false</returns>
        public async Task<bool> ProcessRefundAsync(PaytrailTransaction transaction, string reason)
        {
            // Without a Paytrail transaction id, or with an amount of zero or less, there is
            // nothing to refund and no record is created.
            if (string.IsNullOrWhiteSpace(transaction.PaytrailTransactionId) || transaction.Amount <= 0)
                return false;

            var settings = await LoadSettingsAsync(transaction.StoreId);

            var refunds = await _paytrailTransactionService.GetRefundsByTransactionIdAsync(transaction.Id);

            //do not refund again when there is already an active refund
            if (refunds.Any(r => r.Status != PaytrailRefundStatus.Rejected))
            {
                // Any refund that is not Rejected blocks a new one. The method then returns true
                // only if one of them is Completed or Requested, so an existing Unknown refund
                // alone gives false.
                await _logger.WarningAsync(
                    $"Transaction {GetTransactionLabel(transaction)}: the automatic refund is skipped because " +
                    $"an active refund already exists ({string.Join(", ", refunds.Select(r => $"{r.RefundStamp} - {r.Status}"))}).");

                return refunds.Any(r => r.Status == PaytrailRefundStatus.Completed || r.Status == PaytrailRefundStatus.Requested);
            }

            var order = transaction.OrderId > 0
                ? await _orderService.GetOrderByIdAsync(transaction.OrderId) : null;

            //email which is sent in the refund request when the plugin settings allow it
            var customerEmail = settings.RefundEmailFallback
                ? await GetCustomerEmailAsync(order, transaction.CustomerId) : null;

            // The refund covers the transaction's full amount in minor units, with its order total
            // as AmountPrimary. Automatic = true makes the refund callback settle it through
            // ApplyRefundResultAsync. The stamp is a new GUID in "N" format, which is 32 hex
            // digits without hyphens.
            var refund = new PaytrailRefund
            {
                TransactionId = transaction.Id,
                OrderId = transaction.OrderId,
                StoreId = transaction.StoreId,
                RefundStamp = Guid.NewGuid().ToString("N"),
                RefundReference = transaction.Reference,
                PaytrailTransactionId = transaction.PaytrailTransactionId,
                Amount = transaction.Amount,
                CurrencyCode = PaytrailDefaults.Currency,
                AmountPrimary = transaction.OrderTotal,
                EmailFallback = customerEmail != null,
                Automatic = true,
                Booked = false,
                Status = PaytrailRefundStatus.Unknown,
                Provider = transaction.PaidProvider,
                Message = reason
            };

            // The record is inserted before the request is sent, so a callback that arrives during
            // or after the request finds it by stamp.
            await _paytrailTransactionService.InsertRefundAsync(refund);

            try
            {
                var responseStatus = await SendRefundAsync(refund, settings, customerEmail);

                refund.Message = $"{reason} - {responseStatus}";

                await _paytrailTransactionService.UpdateRefundAsync(refund);

                // A rejected answer returns false and leaves the transaction's status unchanged.
                if (refund.Status == PaytrailRefundStatus.Rejected)
                {
                    await _logger.ErrorAsync(
                        $"Transaction {GetTransactionLabel(transaction)}: the refund for {PaytrailAmount.Format(transaction.Amount)} was rejected. Reason: {reason}");

                    return false;
                }

                // Both Completed and Requested mark the transaction Refunded right away. A pending
                // refund is not waited for; its callback settles the refund record later.
                transaction.Status = PaytrailTransactionStatus.Refunded;
                transaction.Note = $"{reason} - {responseStatus} ({refund.RefundStamp})";

                await _paytrailTransactionService.UpdateTransactionAsync(transaction);

                await _logger.WarningAsync(
                    $"Transaction {GetTransactionLabel(transaction)}: full refund for {PaytrailAmount.Format(transaction.Amount)} was started. Reason: {reason} - {responseStatus} ({refund.RefundStamp})");

                return true;
            }
            catch (Exception exception)
            {
                //a transport error leaves the refund state unknown
                var transport = exception is PaytrailException paytrailException && paytrailException.IsTransport;

                // On either kind of failure the transaction itself keeps its status. Only the
                // refund record records the outcome.
                refund.Status = transport ? PaytrailRefundStatus.Unknown : PaytrailRefundStatus.Rejected;
                refund.Message = $"{reason} - {exception.Message}";

                await _paytrailTransactionService.UpdateRefundAsync(refund);

                await _logger.ErrorAsync(
                    $"Transaction {GetTransactionLabel(transaction)}: the refund for {PaytrailAmount.Format(transaction.Amount)} failed. Reason: {reason} - {exception.Message}", exception);

                return false;
            }
        }

        /// <summary>
        /// Sends the refund to the Paytrail refunds API and keeps the answer on the refund record.
        /// </summary>
        /// <returns>The refund status that Paytrail answered</returns>
        private async Task<string> SendRefundAsync(PaytrailRefund refund, PaytrailPaymentSettings settings, string customerEmail)
        {
            var credentials = GetCredentials(settings);

            // The request carries the refund's stamp and the store's refund success and cancel
            // URLs. The email is null unless the store's settings allow the email fallback.
            var response = await _client.RefundAsync(credentials, refund.PaytrailTransactionId,
                new PaytrailRefundRequest
                {
                    Amount = refund.Amount,
                    Email = customerEmail,
                    RefundStamp = refund.RefundStamp,
                    RefundReference = refund.RefundReference,
                    CallbackUrls = GetRefundCallbackUrls()
                });

            // The answered id and provider are written only to the refund object, and callers save
            // it afterwards. An empty provider keeps the one copied from the transaction.
            refund.RefundTransactionId = response.TransactionId;
            refund.Provider = string.IsNullOrWhiteSpace(response.Provider) ? refund.Provider : response.Provider;

            var responseStatus = (response.Status ?? "").Trim().ToLowerInvariant();

            // After trimming and lower-casing, a status equal to RefundOk maps to Completed and
            // one equal to RefundPending maps to Requested. Anything else, including an empty or
            // missing status, maps to Rejected.
            refund.Status = responseStatus switch
            {
                var status when status == PaytrailCodes.RefundOk => PaytrailRefundStatus.Completed,
                var status when status == PaytrailCodes.RefundPending => PaytrailRefundStatus.Requested,
                _ => PaytrailRefundStatus.Rejected
            };

            return responseStatus;
        }

        /// <summary>
        /// Refunds an order's paid Paytrail payment from the admin, in whole or in part.
        /// Errors are returned when Paytrail did not take the refund, so nopCommerce books only taken refunds.
        /// </summary>
        /// <param name="refundPaymentRequest">Refund request of nopCommerce</param>
        /// <returns>Refund result</returns>
        public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
        {
            var result = new RefundPaymentResult();
            var order = refundPaymentRequest.Order;

            // Transactions found by order id come before those found by order GUID. The first paid
            // one with a Paytrail id is used, so a transaction returned by both queries does no
            // harm.
            var transaction = (await _paytrailTransactionService.GetTransactionsByOrderIdAsync(order.Id))
                .Concat(await _paytrailTransactionService.GetTransactionsByOrderGuidAsync(order.OrderGuid))
                .FirstOrDefault(t => t.Status == PaytrailTransactionStatus.Paid && !string.IsNullOrWhiteSpace(t.PaytrailTransactionId));
            if (transaction == null)
            {
                result.AddError($"No paid Paytrail payment found for order #{order.Id}.");
                return result;
            }

            // A partial refund converts the admin amount with the transaction's rate, and a rate
            // of zero or less counts as 1. For example, 10.00 at rate 1.2 gives 12.00 before
            // PaytrailAmount.ToMinor. A full refund ignores AmountToRefund and sends the whole
            // transaction amount.
            var amountMinor = refundPaymentRequest.IsPartialRefund
                ? PaytrailAmount.ToMinor(refundPaymentRequest.AmountToRefund * (transaction.CurrencyRate > 0 ? transaction.CurrencyRate : 1m))
                : transaction.Amount;

            //do not send the same refund twice on a double click
            var refunds = await _paytrailTransactionService.GetRefundsByTransactionIdAsync(transaction.Id);
            // Only a non-rejected refund of the same minor amount created within
            // RefundDoubleClickSeconds blocks this one. A different amount, or the same amount
            // after that window, is sent.
            if (refunds.Any(r => r.Amount == amountMinor && r.Status != PaytrailRefundStatus.Rejected
                    && r.CreatedOnUtc > DateTime.UtcNow.AddSeconds(-PaytrailDefaults.RefundDoubleClickSeconds)))
            {
                result.AddError($"A refund of {PaytrailAmount.Format(amountMinor)} was already sent for order #{order.Id}. Wait {PaytrailDefaults.RefundDoubleClickSeconds} seconds before sending the same refund again.");
                return result;
            }

            var settings = await LoadSettingsAsync(transaction.StoreId);
            var customerEmail = settings.RefundEmailFallback
                ? await GetCustomerEmailAsync(order, order.CustomerId) : null;

            // Automatic = false lets the callback tell admin refunds apart. Booked records whether
            // nopCommerce has already counted this refund.
            var refund = new PaytrailRefund
            {
                TransactionId = transaction.Id,
                OrderId = order.Id,
                StoreId = transaction.StoreId,
                RefundStamp = Guid.NewGuid().ToString("N"),
                RefundReference = transaction.Reference,
                PaytrailTransactionId = transaction.PaytrailTransactionId,
                Amount = amountMinor,
                CurrencyCode = PaytrailDefaults.Currency,
                AmountPrimary = refundPaymentRequest.AmountToRefund,
                EmailFallback = customerEmail != null,
                Automatic = false,
                Booked = false,
                Status = PaytrailRefundStatus.Unknown,
                Provider = transaction.PaidProvider
            };

            await _paytrailTransactionService.InsertRefundAsync(refund);

            try
            {
                var responseStatus = await SendRefundAsync(refund, settings, customerEmail);
                refund.Message = responseStatus;
                // Completed and Requested both count as booked. The callback later uses Booked to
                // choose between booking offline and only adding a note.
                refund.Booked = refund.Status != PaytrailRefundStatus.Rejected;
                await _paytrailTransactionService.UpdateRefundAsync(refund);

                // Returning an error keeps nopCommerce from recording a refund that Paytrail did
                // not take.
                if (!refund.Booked)
                {
                    result.AddError($"Paytrail rejected the refund of {PaytrailAmount.Format(amountMinor)} ({responseStatus}).");
                    return result;
                }

                await SaveOrderNoteAsync(order, $"{BuildRefundNoteHeader(refund)} {PaytrailAmount.Format(amountMinor)} sent to Paytrail - {responseStatus}.");
                // The payment status that nopCommerce applies follows the request type: a partial
                // refund gives PartiallyRefunded, a full one Refunded.
                result.NewPaymentStatus = refundPaymentRequest.IsPartialRefund ? PaymentStatus.PartiallyRefunded : PaymentStatus.Refunded;
                return result;
            }
            catch (Exception exception)
            {
                //a transport error leaves the refund state unknown: its callback books it when Paytrail took it
                var transport = exception is PaytrailException paytrailException && paytrailException.IsTransport;

                // After a transport error Booked stays false and the status stays Unknown. A later
                // ok callback then books the refund through RefundOfflineAsync. Other exceptions
                // reject it.
                refund.Status = transport ? PaytrailRefundStatus.Unknown : PaytrailRefundStatus.Rejected;
                refund.Message = exception.Message;
                await _paytrailTransactionService.UpdateRefundAsync(refund);

                await _logger.ErrorAsync($"Transaction {GetTransactionLabel(transaction)}: the refund for {PaytrailAmount.Format(amountMinor)} failed. {exception.Message}", exception);
                result.AddError($"Paytrail refund failed: {exception.Message}");
                return result;
            }
        }
        #endregion
    }
}
