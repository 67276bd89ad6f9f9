/*
 * Writes a gateway transaction's id, provider and normalized status onto a reloaded order, plus
 * the capture id and a shortened reference when paid, then saves the order once.
 */
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using MelveVo.Plugin.Payments.PaytrailPayment.Helpers;
using Nop.Core;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Services;

public partial class PaytrailPaymentManager : IPaytrailPaymentManager
{
    private async Task UpdateOrderPaymentStateAsync(Order order, PaytrailTransaction transaction, PaytrailPaymentData data, bool paid)
    {
        // Works on the order as loaded by id rather than on the caller's instance.
        order = await _orderService.GetOrderByIdAsync(order.Id);

        order.AuthorizationTransactionId = transaction.PaytrailTransactionId;

        // A blank provider keeps the existing code.
        if (!string.IsNullOrWhiteSpace(transaction.PaidProvider))
            order.AuthorizationTransactionCode = transaction.PaidProvider;

        // A null status becomes empty, and " OK " is stored as "ok".
        order.AuthorizationTransactionResult = (data.Status ?? "").Trim().ToLowerInvariant();

        if (paid)
        {
            order.CaptureTransactionId = transaction.PaytrailTransactionId;
            order.CaptureTransactionResult = PaytrailTextHelper.Truncate(transaction.Reference, PaytrailDefaults.ReferenceMaxLength);
        }

        await _orderService.UpdateOrderAsync(order);
    }
}
