// The plugin's after-sale jobs: the reconciliation task, admin refunds, refund callbacks and automatic refunds.
using System.Net;
using MelveVo.Plugin.Payments.PaytrailPayment;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using Nop.Core.Domain.Payments;
using Nop.Services.ScheduleTasks;
using Paytrail.StandIn;
using Xunit;

namespace PaytrailPayment.Tests;

public class AfterSaleJobTests
{
    [Fact]
    public async Task reconciliation_task_confirms_a_payment_whose_result_never_arrived()
    {
        await using var store = await Store.StartAsync();
        var (order, hostedPage) = await store.CheckoutToPaytrail();
        // Paying on the hosted page without following the returned URL leaves the store with a
        // transaction that neither the return nor a callback has settled.
        await store.OnHostedPage(hostedPage, "pay"); // paid, but neither the customer nor a callback comes back
        var transaction = Assert.Single(await store.Transactions(order.OrderGuid));
        // The transaction is backdated by 15 minutes before the task runs, so the task meets it as
        // an old, unsettled payment and not as one just created.
        transaction.CreatedOnUtc = DateTime.UtcNow.AddMinutes(-15);
        await store.Save(transaction);
        // The task is looked up by the plugin's task type so that its id can be put into the admin
        // run-task URL.
        var task = await store.Use<ScheduleTask, IScheduleTaskService>(s => s.GetTaskByTypeAsync(PaytrailDefaults.TaskType));

        var run = await store.Get($"/scheduletask/runtask?id={task.Id}");

        // Running the task answers with a redirect. The real checks are the order, the transaction
        // and a note that names reconcile as the source.
        Assert.Equal(HttpStatusCode.Redirect, run.StatusCode);
        Assert.Equal(PaymentStatus.Paid, (await store.Order(order.Id)).PaymentStatus);
        Assert.Equal(PaytrailTransactionStatus.Paid, (await store.Transaction(transaction.Id)).Status);
        Assert.Contains("Source: reconcile", await store.Notes(order.Id));
    }

    [Fact]
    public async Task admin_partial_refund_reaches_paytrail_is_recorded_and_booked_and_a_refusal_is_shown()
    {
        await using var store = await Store.StartAsync();
        var order = await store.PaidOrder();
        var transactionId = Assert.Single(await store.Transactions(order.OrderGuid)).PaytrailTransactionId;

        // 10.00 EUR entered in the admin form becomes a refund of 1000 cents at Paytrail, as the
        // next asserts check.
        var page = await store.Page(await store.Post($"/Admin/Order/PartiallyRefund/{order.Id}", ("amountToRefund", "10.00")));

        Assert.Contains("The refund was made.", page);
        Assert.Equal(1000, Assert.Single(store.StandInPayment(transactionId).Refunds).Amount);
        var refund = Assert.Single(await store.Refunds(order.Id));
        // The tuple checks the amount in cents, the status, that the refund was booked on the
        // order and that it was not automatic.
        Assert.Equal((1000L, PaytrailRefundStatus.Completed, true, false), (refund.Amount, refund.Status, refund.Booked, refund.Automatic));
        order = await store.Order(order.Id);
        Assert.Equal((PaymentStatus.PartiallyRefunded, 10m), (order.PaymentStatus, order.RefundedAmount));

        // the merchant refunds most of the rest in Paytrail's own panel: Paytrail refuses the next refund from the store
        store.Paytrail.Locked(_ =>
        {
            store.StandInPayment(transactionId).Refunds.Add(new Refund
            {
                TransactionId = Guid.NewGuid().ToString(), RefundStamp = "panel-refund", Amount = 6000, SuccessUrl = "https://shop.test/", CancelUrl = "https://shop.test/", Status = "ok"
            });
            return 0;
        });
        // The refundable amount is now 7315 - 1000 - 6000 = 315 cents, so a request for 500 cents
        // is refused.
        page = await store.Page(await store.Post($"/Admin/Order/PartiallyRefund/{order.Id}", ("amountToRefund", "5.00")));

        // The refusal reaches the admin page as an error notification that carries Paytrail's
        // message and both amounts.
        Assert.Contains("notification-error\">Paytrail refund failed: Refund amount 500 exceeds the refundable amount 315", page);
        // The refused request is still stored, with status Rejected, and the order's refunded
        // amount stays at 10.00.
        Assert.Equal(PaytrailRefundStatus.Rejected, (await store.Refunds(order.Id)).Single(r => r.Amount == 500).Status);
        Assert.Equal(10m, (await store.Order(order.Id)).RefundedAmount);
    }

    [Fact]
    public async Task refund_callback_completes_a_pending_refund_and_a_bad_signature_is_400()
    {
        await using var store = await Store.StartAsync();
        store.Paytrail.RefundStatus = "pending";
        var order = await store.PaidOrder();
        await store.Post($"/Admin/Order/PartiallyRefund/{order.Id}", ("amountToRefund", "10.00"));
        var refund = Assert.Single(await store.Refunds(order.Id));
        // A pending refund is stored as Requested but is already booked, so the order is partially
        // refunded before Paytrail settles it.
        Assert.Equal((PaytrailRefundStatus.Requested, true), (refund.Status, refund.Booked));
        Assert.Equal(PaymentStatus.PartiallyRefunded, (await store.Order(order.Id)).PaymentStatus);

        // the stand-in settles the refund a second later and calls the store's refund callback
        for (var i = 0; i < 100 && !store.Paytrail.Deliveries.Any(d => d.Url.Contains("/refundcallbacksuccess/")); i++)
            await Task.Delay(100);

        // The polling above waits at most 100 × 100 ms = 10 s for the refund callback. Exactly one
        // delivery must have been made, and the store must have answered it with 200.
        Assert.Equal(200, Assert.Single(store.Paytrail.Deliveries).StatusCode);
        refund = Assert.Single(await store.Refunds(order.Id));
        Assert.Equal(PaytrailRefundStatus.Completed, refund.Status);
        Assert.Contains($"Paytrail refund {refund.RefundStamp}: 10.00 EUR - refund result received from Paytrail.", await store.Notes(order.Id));

        // The forged callback reuses the real refund's amount, stamp, reference and transaction
        // id. Only the signing secret differs, so the 400 comes from the signature check.
        var forged = Store.SignedQuery("/plugins/paytrail/refundcallbacksuccess/", new PaytrailTransaction
        {
            Amount = refund.Amount, Stamp = refund.RefundStamp, Reference = refund.RefundReference, PaytrailTransactionId = refund.RefundTransactionId
        }, "ok", secret: "NotTheSecret");
        Assert.Equal(HttpStatusCode.BadRequest, (await store.Get(forged)).StatusCode);
    }

    [Fact]
    public async Task a_second_paid_payment_of_a_paid_order_is_refunded_automatically()
    {
        await using var store = await Store.StartAsync();
        // Automatic refunds of unused payments are switched on before checkout.
        await store.Settings(s => s.AutoRefundUnusedPayments = true);
        var (order, firstPage) = await store.CheckoutToPaytrail();
        // Calling the redirect handler again for the same order gives a second hosted page, so the
        // order now has two Paytrail payments.
        var secondPage = (await store.Get($"/plugins/paytrail/redirecthandler/?orderId={order.Id}")).Headers.Location!; // the customer starts again
        // The first payment is paid and its return is followed, which makes the order paid.
        await store.Browser.GetAsync(await store.OnHostedPage(firstPage, "pay"));

        // Paying the second payment as well makes it a surplus payment for an order that is
        // already paid.
        var answer = await store.Browser.GetAsync(await store.OnHostedPage(secondPage, "pay"));

        Assert.Equal($"/checkout/completed/{order.Id}", answer.Headers.Location?.OriginalString);
        // The second transaction is found by matching its Paytrail id against the end of the
        // second hosted page's URL.
        var second = (await store.Transactions(order.OrderGuid)).Single(t => secondPage.ToString().EndsWith(t.PaytrailTransactionId));
        Assert.Equal(PaytrailTransactionStatus.Refunded, second.Status);
        // The whole second payment, 7315 cents, is refunded at Paytrail in a single refund.
        Assert.Equal(7315, Assert.Single(store.StandInPayment(second.PaytrailTransactionId).Refunds).Amount);
        var refund = Assert.Single(await store.Refunds(order.Id));
        Assert.Equal((second.Id, true, PaytrailRefundStatus.Completed), (refund.TransactionId, refund.Automatic, refund.Status));
        Assert.Contains("Refund initiated.", await store.Notes(order.Id));
        // The order stays Paid, because the refund belongs to the surplus payment and not to the
        // payment that paid the order.
        Assert.Equal(PaymentStatus.Paid, (await store.Order(order.Id)).PaymentStatus);
    }
}
