/*
 * Settles one stored Paytrail transaction against the payment data reported for it, and returns
 * whether the order is paid, pending, not paid, failed or final. Stored terminal statuses are
 * answered first. Then the reported transaction id, status and amount are checked, and a mismatch
 * ends in a final or error state. For a started payment, the order is found or is placed from the
 * cart, and a payment with no usable order may be refunded automatically. Each transaction change
 * is saved before the order is touched, so errors while updating the order are only logged.
 */
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using MelveVo.Plugin.Payments.PaytrailPayment.Helpers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Services
{
    public partial class PaytrailPaymentManager : IPaytrailPaymentManager
    {
        /// <summary>
        /// A missing transaction returns a Final result carrying a resource key. In BeforePayment
        /// mode, a missing order throws NoFoundOrderException. source is used only in log lines and
        /// notes.
        /// </summary>
        public async Task<PaytrailConfirmResult> ConfirmPaymentAsync(PaytrailPaymentData data, int transactionId, string source)
        {
            var transaction = await _paytrailTransactionService.GetTransactionByIdAsync(transactionId);
            if (transaction == null)
                return PaytrailConfirmResult.Final("Plugins.MelveVo.PaytrailPayment.Order.Errors.NoFoundTransaction", null);

            // Settings come from the transaction's store, not the current one. They are read here
            // for AutoRefundUnusedPayments.
            var storeSettings = await LoadSettingsAsync(transaction.StoreId);

            if (_debugMode)
                await LogDebugAsync($"Processing payment confirmation from {source}.\nStamp {transaction.Stamp}: {transaction.Status} ({transaction.Mode}).\nPaytrail status {data.Status} from {data.Origin}, TransactionId {data.TransactionId}, amount {PaytrailAmount.Format(data.Amount, PaytrailDefaults.Currency)}, provider {data.Provider}");

            // Settled statuses are answered from stored state. Paid stays paid. Duplicate and
            // Refunded return their stored note. OrderFailed stops only once OrderAttempts reaches
            // MaxOrderAttempts. Failed returns NotPaid while Paytrail still reports a failure.
            // Every other case falls through, so a later success can still be processed.
            switch (transaction.Status)
            {
                case PaytrailTransactionStatus.Paid:
                    return PaytrailConfirmResult.Paid(await GetTransactionOrderAsync(transaction));
                case PaytrailTransactionStatus.Duplicate:
                case PaytrailTransactionStatus.Refunded:
                    return PaytrailConfirmResult.Final(transaction.Note, await GetTransactionOrderAsync(transaction));
                case PaytrailTransactionStatus.OrderFailed:
                    if (transaction.OrderAttempts >= PaytrailDefaults.MaxOrderAttempts)
                        return PaytrailConfirmResult.Failed([transaction.Note], false);
                    break;
                case PaytrailTransactionStatus.Failed:
                    if (data.IsFail)
                        return PaytrailConfirmResult.NotPaid(await GetTransactionOrderAsync(transaction));
                    break;
            }

            // When both ids are present, the reported one is trimmed and compared without regard
            // to case. A different id ends processing with a Final result and leaves the
            // transaction unchanged.
            if (!string.IsNullOrWhiteSpace(data.TransactionId) &&
                (!string.IsNullOrWhiteSpace(transaction.PaytrailTransactionId) &&
                 !string.Equals(data.TransactionId.Trim(), transaction.PaytrailTransactionId, StringComparison.OrdinalIgnoreCase)))
            {
                var hashMismatchNote = $"HMAC TransactionId '{data.TransactionId}' for stamp {transaction.Stamp} does not match paytrail TransactionId '{transaction.PaytrailTransactionId}'.";

                await _logger.WarningAsync($"{PluginLog.LogName} {hashMismatchNote}");

                return PaytrailConfirmResult.Final(hashMismatchNote, await GetTransactionOrderAsync(transaction));
            }

            // The first reported Paytrail transaction id is stored, so later confirmations can be
            // checked against it.
            if (!string.IsNullOrWhiteSpace(data.TransactionId) && string.IsNullOrWhiteSpace(transaction.PaytrailTransactionId))
            {
                transaction.PaytrailTransactionId = data.TransactionId.Trim();

                await _paytrailTransactionService.UpdateTransactionAsync(transaction);
            }

            // Data marked IsNew changes nothing and reports not paid.
            if (data.IsNew)
                return PaytrailConfirmResult.NotPaid(await GetTransactionOrderAsync(transaction));

            if (data.IsFail)
            {
                var failedOrder = await GetTransactionOrderAsync(transaction);
                // Only Created, Expired, Pending and Error move to Failed. An OrderFailed
                // transaction keeps its status, and the result is still NotPaid.
                if (transaction.Status is PaytrailTransactionStatus.Created or PaytrailTransactionStatus.Expired or PaytrailTransactionStatus.Pending or PaytrailTransactionStatus.Error)
                {
                    var wasPending = transaction.Status == PaytrailTransactionStatus.Pending;
                    transaction.Status = PaytrailTransactionStatus.Failed;
                    transaction.PaytrailStatus = data.Status;

                    if (!string.IsNullOrWhiteSpace(data.Provider))
                        transaction.PaidProvider = data.Provider.Trim();

                    await _paytrailTransactionService.UpdateTransactionAsync(transaction);

                    if (failedOrder != null)
                    {
                        // A failure after Pending gets a different order note saying the order
                        // went back to pending and the customer was redirected to pay again.
                        if (wasPending)
                        {
                            await SaveOrderNoteAsync(failedOrder, $"Paytrail {GetTransactionLabel(transaction)}: Payment failed, reverted to Pending. Customer redirected for new payment attempt.", true);
                        }
                        else
                        {
                            await SaveOrderNoteAsync(failedOrder, $"Paytrail {GetTransactionLabel(transaction)}: Payment failed, provider '{(string.IsNullOrWhiteSpace(transaction.PaidProvider) ? PaytrailDefaults.Unknown : transaction.PaidProvider)}'.");
                        }
                    }
                }

                return PaytrailConfirmResult.NotPaid(failedOrder);
            }

            // Any status that is not new, failed or started is logged and answered as Final,
            // without changing the transaction.
            if (!data.IsStarted)
            {
                await _logger.WarningAsync($"Unexpected Paytrail status '{data.Status}' for {GetTransactionLabel(transaction)} from {source}.");

                var handlingNotes = $"Unexpected Paytrail statuse '{data.Status}' handling: treat as not paid.";

                var order = await GetTransactionOrderAsync(transaction);

                return PaytrailConfirmResult.Final(handlingNotes, order);
            }

            // A reported amount of 0 skips this check. For example, a reported 1050 against a
            // stored 1000 sets the transaction to Error, and the order receives a note when it
            // exists.
            if (data.Amount > 0 && data.Amount != transaction.Amount)
            {
                transaction.Status = PaytrailTransactionStatus.Error;
                transaction.PaytrailStatus = data.Status;
                transaction.Note = $"Amount mismatch: Paytrail {PaytrailAmount.Format(data.Amount, PaytrailDefaults.Currency)} vs transaction {PaytrailAmount.Format(transaction.Amount, PaytrailDefaults.Currency)}.";

                await _paytrailTransactionService.UpdateTransactionAsync(transaction);

                var note = $"Paytrail {GetTransactionLabel(transaction)}: {transaction.Note}";

                await _logger.ErrorAsync(note);

                await LogDebugAsync(note);

                var errorOrder = await GetTransactionOrderAsync(transaction);

                if (errorOrder != null)
                    await SaveOrderNoteAsync(errorOrder, note);

                return PaytrailConfirmResult.Final(transaction.Note, errorOrder);
            }

            var nopOrder = await GetTransactionOrderAsync(transaction);

            // In BeforePayment mode the order should already exist under the transaction's
            // OrderGuid, so not finding it is an exception rather than a reason to place a new
            // order.
            if (nopOrder == null && transaction.Mode == CreateOrderMode.BeforePayment)
            {
                nopOrder = await GetNopCommerceOrderAsync(transaction.OrderGuid);

                if (nopOrder == null)
                    throw new NoFoundOrderException($"Paytrail {GetTransactionLabel(transaction)}: no nopCommerce order found for order guid {transaction.OrderGuid}.");
            }

            // With no order found, the order is placed from the customer's cart after payment,
            // unless an earlier refund shows the payment is already being returned.
            if (nopOrder == null)
            {
                var refunds = await _paytrailTransactionService.GetRefundsByTransactionIdAsync(transaction.Id);

                // Any refund that was not rejected stops order placement. The result reports a
                // refund only when one is Completed or Requested.
                if (refunds.Any(r => r.Status != PaytrailRefundStatus.Rejected))
                {
                    await LogDebugAsync($"Processing payment confirmation from {source}.\nStamp {transaction.Stamp}: no nopCommerce order, already refunded: {string.Join("; ", refunds.Select(r => $"{r.RefundStamp}: {r.Status}"))}.");

                    return PaytrailConfirmResult.Failed([transaction.Note], refunds.Any(r => r.Status is PaytrailRefundStatus.Completed or PaytrailRefundStatus.Requested));
                }

                // Only the placed order and the system notes are used from this call.
                var (resolvedOrder, systemNotes, _) = await PaytrailPlaceCartOrderAsync(transaction);

                if (resolvedOrder == null)
                {
                    transaction.Status = PaytrailTransactionStatus.OrderFailed;
                    // Each failed placement adds one attempt. The status switch above stops
                    // retrying once the count reaches MaxOrderAttempts.
                    transaction.OrderAttempts++;
                    transaction.PaytrailStatus = data.Status;

                    if (!string.IsNullOrWhiteSpace(data.Provider))
                        transaction.PaidProvider = data.Provider.Trim();

                    transaction.Note = string.Join('\n', systemNotes.Where(w => !string.IsNullOrWhiteSpace(w)));

                    await _paytrailTransactionService.UpdateTransactionAsync(transaction);

                    var resolvedOrderFailNote = new StringBuilder();
                    resolvedOrderFailNote.AppendLine($"Paytrail {GetTransactionLabel(transaction)}: order creation failed. Amount {PaytrailAmount.Format(transaction.Amount, PaytrailDefaults.Currency)}. Paytrail status {data.Status}.\nCustomer {transaction.CustomerId}, order guid {transaction.OrderGuid}, store {transaction.StoreId}.\nOrder attempts: {transaction.OrderAttempts}/{PaytrailDefaults.MaxOrderAttempts}, source {source}.");

                    foreach (var systemNote in systemNotes)
                        resolvedOrderFailNote.AppendLine($"Note: {systemNote}");

                    var refunded = false;

                    // A refund is tried only when the store enables automatic refunds and Paytrail
                    // reports the payment as ok.
                    if (storeSettings.AutoRefundUnusedPayments && data.IsOk)
                        refunded = await ProcessRefundAsync(transaction, "Order could not be created for the payment.");

                    resolvedOrderFailNote.AppendLine(refunded
                        ? "Refund initiated."
                        : "No refund, retry on next cron poll shall be attempted.");

                    // The first failure, or any failure that was refunded, is logged as an error.
                    // Later retries without a refund are logged as warnings so repeated polls add
                    // less error noise.
                    if (transaction.OrderAttempts <= 1 || refunded)
                        await _logger.ErrorAsync("Order missing for paid transaction. " + resolvedOrderFailNote);
                    else
                        await _logger.WarningAsync(resolvedOrderFailNote.ToString());

                    await LogDebugAsync(resolvedOrderFailNote.ToString());

                    return PaytrailConfirmResult.Failed(systemNotes, refunded);
                }

                // The placed order is linked to the transaction and saved at once, so the next
                // confirmation finds it instead of placing a second order.
                nopOrder = resolvedOrder;

                transaction.OrderId = nopOrder.Id;

                await _paytrailTransactionService.UpdateTransactionAsync(transaction);
            }

            // The order is read again so the checks below see its current payment method and
            // statuses.
            nopOrder = await _orderService.GetOrderByIdAsync(nopOrder.Id);

            // An order under this guid or id that another payment method owns is not paid by this
            // transaction. The transaction is marked Duplicate, and the order gets a note
            // suggesting a manual refund.
            if (!string.Equals(nopOrder.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
            {
                var otherPaymentMethodNote = $"Paytrail {GetTransactionLabel(transaction)}: Amount {PaytrailAmount.Format(transaction.Amount, PaytrailDefaults.Currency)}. Nop.Commerce order {nopOrder.Id} but the payment method is '{nopOrder.PaymentMethodSystemName}' with no order record. Manual refund of transaction to be considered.";

                await _logger.WarningAsync($"{PluginLog.LogName} {otherPaymentMethodNote}");

                transaction.Status = PaytrailTransactionStatus.Duplicate;
                transaction.PaytrailStatus = data.Status;
                transaction.Note = otherPaymentMethodNote;
                transaction.OrderId = nopOrder.Id;

                await _paytrailTransactionService.UpdateTransactionAsync(transaction);

                await SaveOrderNoteAsync(nopOrder, otherPaymentMethodNote);

                return PaytrailConfirmResult.Final(otherPaymentMethodNote, nopOrder);
            }

            // Other transactions are searched by both the OrderGuid and the order id, and any of
            // them already Paid counts against this one.
            var paidByOtherTransaction = (await _paytrailTransactionService.GetTransactionsByOrderGuidAsync(transaction.OrderGuid))
                .Concat(await _paytrailTransactionService.GetTransactionsByOrderIdAsync(nopOrder.Id))
                .Any(txn => txn.Id != transaction.Id && txn.Status == PaytrailTransactionStatus.Paid);
            var orderAlreadyPaid = nopOrder.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded or PaymentStatus.Refunded;
            var orderCancelled = nopOrder.Deleted || nopOrder.OrderStatus == OrderStatus.Cancelled;

            // An order that is deleted, cancelled or paid by another transaction is a duplicate.
            // An already paid order also counts, unless this transaction is the Pending one now
            // completing.
            if (orderCancelled || paidByOtherTransaction || (orderAlreadyPaid && transaction.Status != PaytrailTransactionStatus.Pending))
            {
                var duplicateNotes = orderCancelled ? "Ambiguity NopOrder with order status cancelled, flagged to avoid duplicate." : "Already processed Stamp guard active.";

                transaction.Status = PaytrailTransactionStatus.Duplicate;
                transaction.PaytrailStatus = data.Status;

                if (!string.IsNullOrWhiteSpace(data.Provider))
                    transaction.PaidProvider = data.Provider.Trim();

                transaction.OrderId = nopOrder.Id;
                transaction.Note = duplicateNotes;

                await _paytrailTransactionService.UpdateTransactionAsync(transaction);

                // The refund call is skipped when auto-refund is off or the payment is not
                // reported ok.
                var refundedDuplicate = storeSettings.AutoRefundUnusedPayments && data.IsOk && await ProcessRefundAsync(transaction, duplicateNotes);

                await SaveOrderNoteAsync(nopOrder, $"Paytrail {GetTransactionLabel(transaction)} Amount {PaytrailAmount.Format(transaction.Amount, PaytrailDefaults.Currency)}. {(refundedDuplicate ? "Refund initiated." : "Refund skipped.")}", true);

                // When the order is paid either way, the caller is told Paid so the customer sees
                // a paid order. A cancelled order gives Final with the note.
                return (orderAlreadyPaid || paidByOtherTransaction) ? PaytrailConfirmResult.Paid(nopOrder) : PaytrailConfirmResult.Final(duplicateNotes, nopOrder);
            }

            // A pending payment is saved before the order is updated. An order note is added only
            // when the status first becomes Pending, so repeated polls do not repeat the note.
            if (data.IsPending)
            {
                var statusChanged = transaction.Status != PaytrailTransactionStatus.Pending;
                transaction.Status = PaytrailTransactionStatus.Pending;
                transaction.PaytrailStatus = data.Status;

                if (!string.IsNullOrWhiteSpace(data.Provider))
                    transaction.PaidProvider = data.Provider.Trim();

                transaction.OrderId = nopOrder.Id;

                await _paytrailTransactionService.UpdateTransactionAsync(transaction);

                try
                {
                    // The false flag passes the pending state to UpdateOrderPaymentStateAsync. A
                    // failure here or in the note is logged, and Pending is still returned.
                    await UpdateOrderPaymentStateAsync(nopOrder, transaction, data, false);

                    if (statusChanged)
                    {
                        await SaveOrderNoteAsync(nopOrder, $"Paytrail {GetTransactionLabel(transaction)} paymentId {data.Status} provider {(string.IsNullOrWhiteSpace(transaction.PaidProvider) ? PaytrailDefaults.Unknown : transaction.PaidProvider)}.");
                    }
                }
                catch (Exception exception)
                {
                    await _logger.ErrorAsync($"{PluginLog.LogName} Paytrail {GetTransactionLabel(transaction)} {nopOrder.Id}: {exception.Message}", exception);
                }

                return PaytrailConfirmResult.Pending(nopOrder);
            }

            // PAID
            transaction.Status = PaytrailTransactionStatus.Paid;
            // The status records that the order was marked paid here, not Paytrail's own status
            // text.
            transaction.PaytrailStatus = PaytrailDefaults.MarkedOrderAsPaidStatus;

            if (!string.IsNullOrWhiteSpace(data.Provider))
                transaction.PaidProvider = data.Provider.Trim();

            transaction.PaidOnUtc = DateTime.UtcNow;
            transaction.OrderId = nopOrder.Id;
            transaction.Note = null;

            // Saved before the order updates, so the transaction stays Paid even if the order
            // updates below fail.
            await _paytrailTransactionService.UpdateTransactionAsync(transaction);

            // The provider name is looked up in the order's customer language. When it is not
            // found, the raw provider code is used for the order reference.
            var providerName = await GetProviderNameAsync(transaction.StoreId, transaction.PaidProvider, nopOrder.CustomerLanguageId);

            try
            {
                await UpdateOrderPaymentStateAsync(nopOrder, transaction, data, true);
                await SaveOrderNoteAsync(nopOrder, transaction, providerName, source, storeSettings);
                await SaveOrderReferenceAsync(nopOrder, providerName ?? transaction.PaidProvider);
            }
            catch (Exception exception)
            {
                await _logger.ErrorAsync($"{PluginLog.LogName} Paytrail {GetTransactionLabel(transaction)} order {nopOrder.Id}: {exception.Message}", exception);
            }

            // The order is read again after the payment state, notes and reference were written,
            // so the amount compares against current values.
            nopOrder = await _orderService.GetOrderByIdAsync(nopOrder.Id);

            var orderTotal = await GetOrderAmountInMinorUnitsAsync(transaction, nopOrder);

            // Amounts are compared in minor units with a tolerance of one. For example, an order
            // of 1000 with a transaction of 1001 gets a rounding note and is still marked paid,
            // while 1003 is left unpaid with a note.
            if (Math.Abs(orderTotal - transaction.Amount) <= 1)
            {
                if (Math.Abs(orderTotal - transaction.Amount) == 1)
                    await SaveOrderNoteAsync(nopOrder, $"Paytrail {GetTransactionLabel(transaction)}: transaction amount {PaytrailAmount.Format(transaction.Amount, PaytrailDefaults.Currency)} vs order amount {PaytrailAmount.Format(orderTotal, PaytrailDefaults.Currency)}, rounding difference.", false, false);

                // Marking is done only when the order processing service allows it, for example
                // not for an order that is already paid.
                if (_orderProcessingService.CanMarkOrderAsPaid(nopOrder))
                {
                    await _orderProcessingService.MarkOrderAsPaidAsync(nopOrder);
                }
            }
            else
            {
                // Only AfterPayment orders get the hint to mark the order as paid by hand.
                var markAsPaidHint = transaction.Mode == CreateOrderMode.AfterPayment ? " Mark the order as paid manually after checking." : "";
                await SaveOrderNoteAsync(nopOrder, $"Paytrail {GetTransactionLabel(transaction)}: transaction amount {PaytrailAmount.Format(transaction.Amount, PaytrailDefaults.Currency)} but order amount {PaytrailAmount.Format(orderTotal, PaytrailDefaults.Currency)}{markAsPaidHint}.", true, false);
            }

            if (_debugMode)
            {
                // The payment status is read again from the database so the log shows the state
                // after MarkOrderAsPaidAsync.
                var doneArgs = new object[] { transaction.Stamp, nopOrder.Id, orderTotal, transaction.Amount, (await _orderService.GetOrderByIdAsync(nopOrder.Id))?.PaymentStatus };
                await LogDebugAsync(string.Format("Paytrail recovery done. Stamp {0}, order {1}, orderTotal {2}, expected {3}, PaymentStatus {4}.", doneArgs));
            }

            return PaytrailConfirmResult.Paid(nopOrder);
        }
    }
}
