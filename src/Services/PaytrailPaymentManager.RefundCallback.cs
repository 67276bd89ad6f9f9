/*
 * Handles Paytrail's return call for a refund. The local refund record is found by its stamp or by
 * the refund transaction id, and the query checksum is checked with that store's settings. The
 * record is then updated under a lock keyed by the order. A PaytrailCallbackResult tells the
 * caller to answer Ok, bad request or retry. A reported success completes the refund and books or
 * notes it depending on whether it is automatic and already booked. A failure or cancel rejects
 * it. Completed and Rejected are final states, so repeated callbacks change nothing.
 */
using System.Security.Cryptography;
using System.Xml.Serialization;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using MelveVo.Plugin.Payments.PaytrailPayment.Helpers;
using MelveVo.Plugin.Payments.PaytrailPayment.Infrastructure;
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Plugins;


namespace MelveVo.Plugin.Payments.PaytrailPayment.Services;

public partial class PaytrailPaymentManager
{
    #region Refund return

    /// <summary>
    /// Handles the refund return callback.
    /// </summary>
    public async Task<PaytrailCallbackResult> ProcessRefundCallbackAsync(IQueryCollection? query, string? result)
    {
        if (query == null)
            return PaytrailCallbackResult.BadRequest;
        // The stamp is tried first. The refund transaction id from the query is the second key,
        // for records the stamp does not find.
        var refundStamp = query[PaytrailDefaults.RefundQuery.RefundStampParam].ToString();
        var returningRefund = await _paytrailTransactionService.GetRefundByStampAsync(refundStamp);
        if (returningRefund == null)
        {
            returningRefund = await _paytrailTransactionService.GetRefundByRefundTransactionIdAsync(query[PaytrailDefaults.RefundQuery.RefundTransactionIdParam].ToString());
        }
        // Unknown refunds are acknowledged with Ok and only logged in debug mode, with no change
        // to any record.
        if (returningRefund == null)
        {
            await LogDebugAsync($"Paytrail refund return: unknown refund stamp '{refundStamp}'.");
            return PaytrailCallbackResult.Ok;
        }
        // Settings are loaded for the refund's own store, and the checksum check uses them. A
        // store without credentials is acknowledged with Ok and nothing is changed.
        var returningSettings = await LoadSettingsAsync(returningRefund.StoreId);
        if (!HasCredentials(returningSettings))
            return PaytrailCallbackResult.Ok;
        // A checksum mismatch logs every query key and value and returns BadRequest before any
        // state is touched.
        if (!await VerifyQueryAsync(query, returningSettings))
        {
            var invalidMessage = $"Paytrail refund return: invalid checksum for '{refundStamp}'. Keys: " +
                string.Join(", ", query.Select(q => $"{q.Key}={q.Value}"));
            await _logger.WarningAsync(invalidMessage);
            await LogDebugAsync(invalidMessage);
            return PaytrailCallbackResult.BadRequest;
        }
        // Transaction and order are both optional. An id of zero or less means none is linked, and
        // the branches below then skip order notes.
        var returningTransaction = returningRefund.TransactionId > 0
            ? await _paytrailTransactionService.GetTransactionByIdAsync(returningRefund.TransactionId)
            : null;
        var returningOrder = returningRefund.OrderId > 0
            ? await _orderService.GetOrderByIdAsync(returningRefund.OrderId)
            : null;
        // Callbacks for the same order are serialized by a lock on the order's GUID, or on the
        // transaction's GUID when no order was loaded. If the lock cannot be entered in time,
        // Retry is returned and nothing is changed.
        using var returningLocker = await PaytrailOrderLock.LockAsync(returningOrder?.OrderGuid ?? returningTransaction?.OrderGuid ?? Guid.Empty, 30000);
        if (!returningLocker.Entered)
            return PaytrailCallbackResult.Retry;
        // Duplicate callbacks/lock waiters must observe the current state, not the stale snapshot above.
        returningRefund = await _paytrailTransactionService.GetRefundByStampAsync(returningRefund.RefundStamp) ?? returningRefund;
        // Completed and Rejected are terminal. A refund already in either state is acknowledged
        // unchanged, so a repeated callback never books or notes it twice.
        if (returningRefund.Status == PaytrailRefundStatus.Completed || returningRefund.Status == PaytrailRefundStatus.Rejected)
            return PaytrailCallbackResult.Ok;
        var resultValue = query[PaytrailDefaults.RefundResultQuery.ResultParam].ToString();
        // The result is trimmed and lower-cased before it is compared with the result constants,
        // so surrounding spaces or capitals do not change the branch.
        var resultStatus = (resultValue ?? "").Trim().ToLowerInvariant();
        var amountText = PaytrailAmount.Format(returningRefund.Amount);
        // A missing refund transaction id is filled from the query, and a stored one is kept. It
        // is saved only by the ok and fail branches, which call UpdateRefundAsync.
        if (string.IsNullOrWhiteSpace(returningRefund.RefundTransactionId))
        {
            var refundTransactionId = query[PaytrailDefaults.RefundQuery.RefundTransactionIdParam].ToString();
            if (!string.IsNullOrWhiteSpace(refundTransactionId))
                returningRefund.RefundTransactionId = refundTransactionId.Trim();
        }
        // The status is saved before booking, so a later callback that waits on the lock sees
        // Completed and returns early.
        if (resultStatus == PaytrailDefaults.RefundResult.Ok)
        {
            returningRefund.Status = PaytrailRefundStatus.Completed;
            returningRefund.Message = PaytrailDefaults.RefundResult.OkMessage;
            await _paytrailTransactionService.UpdateRefundAsync(returningRefund);
            if (returningRefund.Automatic)
            {
                await ApplyRefundResultAsync(returningRefund, returningTransaction, true, returningOrder);
            }
            else if (!returningRefund.Booked && returningRefund.OrderId > 0)
            {
                // A manual refund is unbooked and still open here only when its send ended without
                // an answer, as after a transport error in RefundAsync. It is booked now through
                // RefundOfflineAsync.
                await RefundOfflineAsync(returningRefund);
            }
            else if (returningOrder != null)
            {
                await SaveOrderNoteAsync(returningOrder,
                    $"{BuildRefundNoteHeader(returningRefund)} {amountText}{PaytrailDefaults.RefundResult.NoteReceivedSuffix}");
            }
        }
        else if (resultStatus == PaytrailDefaults.RefundResult.Fail || string.Equals(result, PaytrailDefaults.RefundResult.Cancel, StringComparison.OrdinalIgnoreCase))
        {
            // A failure reported in the query, or a cancel passed as the separate result argument
            // (compared case-insensitively), rejects the refund. When only the cancel argument
            // applies, resultStatus may be empty inside the saved message.
            returningRefund.Status = PaytrailRefundStatus.Rejected;
            returningRefund.Message = $"{PaytrailDefaults.RefundResult.FailMessagePrefix}{resultStatus}{PaytrailDefaults.RefundResult.FailMessageSuffix}";
            await _paytrailTransactionService.UpdateRefundAsync(returningRefund);
            if (returningRefund.Automatic)
            {
                await ApplyRefundResultAsync(returningRefund, returningTransaction, false, returningOrder);
            }
            else if (returningRefund.Booked && returningOrder != null)
            {
                await SaveOrderNoteAsync(returningOrder,
                    $"{PaytrailDefaults.RefundResult.NotePrefix}{returningRefund.RefundStamp}{PaytrailDefaults.RefundResult.NoteStampSeparator} {amountText}{PaytrailDefaults.RefundResult.NoteRejectedSuffix}", true);
            }
            else if (returningOrder != null)
            {
                await SaveOrderNoteAsync(returningOrder,
                    $"{PaytrailDefaults.RefundResult.NotePrefix}{returningRefund.RefundStamp}{PaytrailDefaults.RefundResult.NoteStampSeparator} {amountText}{PaytrailDefaults.RefundResult.NoteReceivedSuffix}");
            }
        }
        else
        {
            // Any other status is only logged. No record is saved and Ok is still returned, so the
            // refund stays open for a later callback.
            await LogDebugAsync($"Paytrail refund return: refund '{returningRefund.RefundStamp}' has unhandled status '{resultStatus}'.");
        }
        return PaytrailCallbackResult.Ok;
    }

    /// <summary>
    /// The note prefix of a refund: its stamp, followed by the amount in the note.
    /// </summary>
    private static string BuildRefundNoteHeader(PaytrailRefund refund)
    {
        // RefundAsync uses the same header, so notes from sending and from the callback start with
        // the same stamp text.
        return $"{PaytrailDefaults.RefundResult.NotePrefix}{refund.RefundStamp}{PaytrailDefaults.RefundResult.NoteStampSeparator}";
    }
    #endregion
}
