using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain.Api;
using MelveVo.Plugin.Payments.PaytrailPayment.Helpers;
using MelveVo.Plugin.Payments.PaytrailPayment.Services.Api;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Security;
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
            if (string.IsNullOrWhiteSpace(transaction.PaytrailTransactionId) || transaction.Amount <= 0)
                return false;

            var settings = await LoadSettingsAsync(transaction.StoreId);

            var refunds = await _paytrailTransactionService.GetRefundsByTransactionIdAsync(transaction.Id);

            //do not refund again when there is already an active refund
            if (refunds.Any(r => r.Status != PaytrailRefundStatus.Rejected))
            {
                await LogWarningAsync(
                    $"Transaction {FormatTransaction(transaction)}: the automatic refund is skipped because " +
                    $"an active refund already exists ({string.Join(", ", refunds.Select(r => $"{r.RefundStamp} - {r.Status}"))}).");

                return refunds.Any(r => r.Status == PaytrailRefundStatus.Completed || r.Status == PaytrailRefundStatus.Requested);
            }

            var order = transaction.OrderId > 0
                ? await _orderService.GetOrderByIdAsync(transaction.OrderId) : null;

            //email which is sent in the refund request when the plugin settings allow it
            var customerEmail = settings.RefundEmailFallback
                ? await GetCustomerEmailAsync(order, transaction.CustomerId) : null;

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

            await _paytrailTransactionService.InsertRefundAsync(refund);

            try
            {
                var credentials = GetCredentials(settings);

                var response = await _paytrailService.RefundAsync(credentials, transaction.PaytrailTransactionId,
                    new PaytrailRefundRequest
                    {
                        Amount = refund.Amount,
                        Email = customerEmail,
                        RefundStamp = refund.RefundStamp,
                        RefundReference = refund.RefundReference,
                        CallbackUrls = GetRefundCallbackUrls()
                    });

                refund.RefundTransactionId = response.TransactionId;
                refund.Provider = string.IsNullOrWhiteSpace(response.Provider) ? refund.Provider : response.Provider;

                var responseStatus = (response.Status ?? "").Trim().ToLowerInvariant();

                refund.Status = responseStatus switch
                {
                    var status when status == PaytrailDefaults.CallbackStatus.Ok => PaytrailRefundStatus.Completed,
                    var status when status == PaytrailDefaults.CallbackStatus.Pending => PaytrailRefundStatus.Requested,
                    _ => PaytrailRefundStatus.Rejected
                };

                refund.Message = $"{reason} - {responseStatus}";

                await _paytrailTransactionService.UpdateRefundAsync(refund);

                if (refund.Status == PaytrailRefundStatus.Rejected)
                {
                    await _nopLogger.ErrorAsync(
                        $"Transaction {FormatTransaction(transaction)}: the refund for {FormatAmount(transaction.Amount)} was rejected. Reason: {reason}");

                    return false;
                }

                transaction.Status = PaytrailTransactionStatus.Refunded;
                transaction.Note = $"{reason} - {responseStatus} ({refund.RefundStamp})";

                await _paytrailTransactionService.UpdateTransactionAsync(transaction);

                await _nopLogger.WarningAsync(
                    $"Transaction {FormatTransaction(transaction)}: full refund for {FormatAmount(transaction.Amount)} was started. Reason: {reason} - {responseStatus} ({refund.RefundStamp})");

                return true;
            }
            catch (Exception exception)
            {
                //a transport error leaves the refund state unknown
                var transport = exception is PaytrailException paytrailException && paytrailException.IsTransport;

                refund.Status = transport ? PaytrailRefundStatus.Unknown : PaytrailRefundStatus.Rejected;
                refund.Message = $"{reason} - {exception.Message}";

                await _paytrailTransactionService.UpdateRefundAsync(refund);

                await _nopLogger.ErrorAsync(
                    $"Transaction {FormatTransaction(transaction)}: the refund for {FormatAmount(transaction.Amount)} failed. Reason: {reason} - {exception.Message}", exception);

                return false;
            }
        }
        #endregion
    }
}
