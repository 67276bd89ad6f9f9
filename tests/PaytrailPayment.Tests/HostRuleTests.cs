// Rules the jobs rest on, run through the plugin's services in a running store (one store for the class).
using System.Net;
using MelveVo.Plugin.Payments.PaytrailPayment;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using MelveVo.Plugin.Payments.PaytrailPayment.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Customers;
using Xunit;

namespace PaytrailPayment.Tests;

/// <summary>
/// One Store serves the whole class, so orders, transactions and refunds pile up across tests; each
/// test places its own order and looks only at rows tied to it.
/// </summary>
public class HostRuleTests(Store store) : IClassFixture<Store>
{
    /// <summary>
    /// Runs the confirm step in its own request scope with Paytrail's id for the transaction; the
    /// amount is in cents, so callers add to transaction.Amount to make a mismatch.
    /// </summary>
    private Task<PaytrailConfirmResult> Confirm(PaytrailTransaction transaction, string status, long amount) =>
        store.Use<PaytrailConfirmResult, IPaytrailPaymentManager>(manager => manager.ProcessPaymentResultAsync(transaction,
            new PaytrailPaymentData { Status = status, Amount = amount, TransactionId = transaction.PaytrailTransactionId, Provider = Store.OpProvider, Origin = "test" },
            "test"));

    /// <summary>
    /// Only the two supported algorithms with the right secret pass; a wrong secret, the
    /// unsupported md5 or a missing signature must all be refused.
    /// </summary>
    [Theory]
    [InlineData("sha256", Store.Secret, true, true)]
    [InlineData("sha512", Store.Secret, true, true)]
    [InlineData("sha256", "NotTheSecret", true, false)]
    [InlineData("md5", Store.Secret, true, false)]
    [InlineData("sha256", Store.Secret, false, false)]
    public async Task Query_signature_is_verified_with_the_stores_credentials(string algorithm, string secret, bool signed, bool valid)
    {
        var url = Store.SignedQuery("/", new PaytrailTransaction { Amount = 7315, Stamp = "stamp", Reference = "ref", PaytrailTransactionId = "tid" }, "ok", secret, algorithm);
        // The signed URL is relative, so it is resolved against a throwaway base just to read its
        // query string.
        var values = QueryHelpers.ParseQuery(new Uri(new Uri("http://localhost"), url).Query);
        if (!signed)
            values.Remove("signature");

        Assert.Equal(valid, await store.Use<bool, IPaytrailPaymentManager>(manager =>
            manager.VerifyQueryAsync(new QueryCollection(values), new PaytrailPaymentSettings { TestMode = true })));
    }

    [Fact]
    public async Task Cart_fingerprint_changes_with_the_cart_and_its_total_but_not_with_the_line_order()
    {
        await store.Run(async services =>
        {
            var manager = (PaytrailPaymentManager)services.GetRequiredService<IPaytrailPaymentManager>();
            var customer = await services.GetRequiredService<ICustomerService>().GetCustomerByIdAsync(1);
            ShoppingCartItem Line(int product, int quantity) => new() { ProductId = product, Quantity = quantity, StoreId = 1, CustomerId = 1 };
            Task<string> Fingerprint(decimal total, params ShoppingCartItem[] cart) => manager.PrepareCartFingerprintAsync(customer, 1, cart, total, "EUR");

            // 73.15 EUR is the seeded cart's total for products 1, 2 (twice) and 3.
            var fingerprint = await Fingerprint(73.15m, Line(1, 1), Line(2, 2), Line(3, 1));
            // Reordering the lines leaves the fingerprint unchanged, while a changed quantity, a
            // removed line or one more cent on the total each changes it.
            Assert.Equal(fingerprint, await Fingerprint(73.15m, Line(3, 1), Line(1, 1), Line(2, 2)));
            Assert.NotEqual(fingerprint, await Fingerprint(73.15m, Line(1, 1), Line(2, 3), Line(3, 1)));
            Assert.NotEqual(fingerprint, await Fingerprint(73.15m, Line(1, 1), Line(2, 2)));
            Assert.NotEqual(fingerprint, await Fingerprint(73.16m, Line(1, 1), Line(2, 2), Line(3, 1)));
            // Changing only the customer's billing address id also changes it, so the fingerprint
            // covers the customer's address as well as the cart.
            customer.BillingAddressId = 2;
            Assert.NotEqual(fingerprint, await Fingerprint(73.15m, Line(1, 1), Line(2, 2), Line(3, 1)));
        });
    }

    /// <summary>
    /// A failed result leaves the transaction Failed, a pending one Pending, and a paid result one
    /// cent above the transaction (7316 against 7315) is final yet marks the transaction Error; in
    /// every row the order itself stays pending.
    /// </summary>
    [Theory]
    [InlineData("fail", 0, PaytrailConfirmState.NotPaid, PaytrailTransactionStatus.Failed, ": Payment failed, provider 'fdfb2a5f")]
    [InlineData("pending", 0, PaytrailConfirmState.Pending, PaytrailTransactionStatus.Pending, " paymentId pending provider fdfb2a5f")]
    [InlineData("ok", 1, PaytrailConfirmState.Final, PaytrailTransactionStatus.Error, ": Amount mismatch: Paytrail 73.16 EUR vs transaction 73.15 EUR.")]
    public async Task Confirm_step_maps_failed_pending_and_mismatched_results(string status, long extra, PaytrailConfirmState state,
        PaytrailTransactionStatus transactionStatus, string note)
    {
        // Checkout places the order before payment and opens exactly one transaction for it.
        var (order, _) = await store.CheckoutToPaytrail();
        var transaction = Assert.Single(await store.Transactions(order.OrderGuid));

        Assert.Equal(state, (await Confirm(transaction, status, transaction.Amount + extra)).State);

        Assert.Equal(transactionStatus, (await store.Transaction(transaction.Id)).Status);
        Assert.Equal(PaymentStatus.Pending, (await store.Order(order.Id)).PaymentStatus);
        Assert.Contains(note, await store.Notes(order.Id));
    }

    [Fact]
    public async Task Confirm_step_flags_a_second_payment_of_a_paid_order_as_duplicate()
    {
        var (order, firstPage) = await store.CheckoutToPaytrail();
        // Revisiting the redirect handler opens a second payment for the same order; the first
        // hosted page is then paid and the customer returned, so the first transaction pays the
        // order.
        await store.Get($"/plugins/paytrail/redirecthandler/?orderId={order.Id}");
        await store.Browser.GetAsync(await store.OnHostedPage(firstPage, "pay"));
        // The first transaction is settled, leaving the second as the only one still Created.
        var second = (await store.Transactions(order.OrderGuid)).Single(t => t.Status == PaytrailTransactionStatus.Created);

        var result = await Confirm(second, "ok", second.Amount);

        Assert.Equal((PaytrailConfirmState.Paid, order.Id), (result.State, result.Order.Id));
        Assert.Equal(PaytrailTransactionStatus.Duplicate, (await store.Transaction(second.Id)).Status);
        Assert.Contains("Refund skipped.", await store.Notes(order.Id));
        Assert.Empty(await store.Refunds(order.Id));
    }

    [Fact]
    public async Task Reconcile_expires_old_open_payments_and_marks_long_pending_ones_unpaid()
    {
        var (order, _) = await store.CheckoutToPaytrail();
        // Rows not tied to the order get a fresh order guid and no Paytrail id or status; the
        // order's row carries a Paytrail id and a pending status, and that id must appear in the
        // order note checked below.
        PaytrailTransaction Row(PaytrailTransactionStatus status, TimeSpan age, Order of = null) => new()
        {
            StoreId = 1, CustomerId = 1, OrderGuid = of?.OrderGuid ?? Guid.NewGuid(), OrderId = of?.Id ?? 0, Stamp = Guid.NewGuid().ToString(), Reference = "R",
            Amount = 7315, Status = status, CreatedOnUtc = DateTime.UtcNow - age,
            PaytrailStatus = of == null ? null : "pending", PaytrailTransactionId = of == null ? null : Guid.NewGuid().ToString()
        };
        // Three-day-old Created and Error rows expire, a one-hour-old Created row is too young and
        // stays, and a Pending row fifteen days old is expired and marked unpaid.
        var rows = new[]
        {
            Row(PaytrailTransactionStatus.Created, TimeSpan.FromDays(3)), Row(PaytrailTransactionStatus.Error, TimeSpan.FromDays(3)),
            Row(PaytrailTransactionStatus.Created, TimeSpan.FromHours(1)), Row(PaytrailTransactionStatus.Pending, TimeSpan.FromDays(15), order)
        };
        // Use needs a result, so the inserts return a dummy 0; the reload below reads each row by
        // the Id the insert gave it.
        await store.Use<int, IPaytrailTransactionService>(async service =>
        {
            foreach (var row in rows)
                await service.InsertTransactionAsync(row);
            return 0;
        });

        await store.Use<int, IPaytrailPaymentManager>(async manager => { await manager.ReconcileAsync(); return 0; });

        var after = new List<PaytrailTransaction>();
        foreach (var row in rows)
            after.Add(await store.Transaction(row.Id));
        Assert.Equal([PaytrailTransactionStatus.Expired, PaytrailTransactionStatus.Expired, PaytrailTransactionStatus.Created, PaytrailTransactionStatus.Expired],
            after.Select(t => t.Status));
        Assert.Contains("Marked as unpaid", after[3].Note);
        Assert.Contains($"Marked as unpaid: Paytrail transaction {rows[3].PaytrailTransactionId}", await store.Notes(order.Id));
        // The checkout's own fresh transaction for the same order is left Created; only the aged
        // row was touched.
        Assert.Equal(PaytrailTransactionStatus.Created, Assert.Single(await store.Transactions(order.OrderGuid), t => t.Id != rows[3].Id).Status);
    }

    [Fact]
    public async Task Refund_callback_books_an_unbooked_refund_notes_a_rejected_booked_one_and_ignores_unknown_stamps()
    {
        var order = await store.PaidOrder();
        var transaction = Assert.Single(await store.Transactions(order.OrderGuid));
        // Amount is in cents and AmountPrimary in euros, so 500 appears as 5.00 EUR in the notes.
        PaytrailRefund Refund(long amount, bool booked, PaytrailRefundStatus status) => new()
        {
            TransactionId = transaction.Id, OrderId = order.Id, StoreId = 1, RefundStamp = Guid.NewGuid().ToString("N"), RefundReference = transaction.Reference,
            PaytrailTransactionId = transaction.PaytrailTransactionId, RefundTransactionId = Guid.NewGuid().ToString(), Amount = amount,
            AmountPrimary = amount / 100m, CurrencyCode = "EUR", Booked = booked, Status = status
        };
        var unbooked = Refund(500, false, PaytrailRefundStatus.Unknown); // its request timed out: nothing is booked yet
        var booked = Refund(300, true, PaytrailRefundStatus.Requested);
        await store.Use<int, IPaytrailTransactionService>(async service =>
        {
            await service.InsertRefundAsync(unbooked);
            await service.InsertRefundAsync(booked);
            return 0;
        });
        // A refund callback is signed like a payment redirect, but its stamp, reference and
        // transaction id are the refund's own, and the path suffix picks the success or cancel
        // endpoint.
        Task<HttpResponseMessage> Callback(string result, PaytrailRefund refund, string status) => store.Get(Store.SignedQuery($"/plugins/paytrail/refundcallback{result}/",
            new PaytrailTransaction { Amount = refund.Amount, Stamp = refund.RefundStamp, Reference = refund.RefundReference, PaytrailTransactionId = refund.RefundTransactionId }, status));

        Assert.Equal(HttpStatusCode.OK, (await Callback("success", unbooked, "ok")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Callback("cancel", booked, "fail")).StatusCode);

        var refunds = await store.Refunds(order.Id);
        // The unbooked refund is booked on success, so the order's refunded amount becomes its
        // 5.00 and the order is partially refunded.
        Assert.Equal((PaytrailRefundStatus.Completed, true), refunds.Where(r => r.Id == unbooked.Id).Select(r => (r.Status, r.Booked)).Single());
        // The 3.00 refund that was already booked and then rejected is only marked Rejected and
        // noted; the refunded amount stays 5.00.
        Assert.Equal(PaytrailRefundStatus.Rejected, refunds.Single(r => r.Id == booked.Id).Status);
        var paid = await store.Order(order.Id);
        Assert.Equal((PaymentStatus.PartiallyRefunded, 5m), (paid.PaymentStatus, paid.RefundedAmount));
        var notes = await store.Notes(order.Id);
        Assert.Contains($"{unbooked.RefundStamp} refund of 5.00 EUR accepted at Paytrail", notes);
        Assert.Contains($"Paytrail refund {booked.RefundStamp}: 3.00 EUR was rejected by Paytrail after it was booked", notes);

        // A refund stamp that was never stored is still answered 200, but adds no note and leaves
        // the refunded amount alone.
        Assert.Equal(HttpStatusCode.OK, (await Callback("success", Refund(100, false, PaytrailRefundStatus.Unknown), "ok")).StatusCode);
        Assert.Equal(notes, await store.Notes(order.Id));
        Assert.Equal(5m, (await store.Order(order.Id)).RefundedAmount);
    }
}

/// <summary>
/// Uses its own store because it switches the settings to after-payment order creation; await using
/// disposes both servers at the end.
/// </summary>
public class OrderPlacementRuleTests
{
    [Fact]
    public async Task Confirm_step_counts_failed_order_placements_and_stops_retrying_after_the_last_attempt()
    {
        await using var store = await Store.StartAsync();
        await store.Settings(s => s.CreateOrderMode = CreateOrderMode.AfterPayment);
        // The Pay button starts a payment without placing an order; the last path segment of the
        // redirect URL is Paytrail's transaction id.
        var redirect = (await store.StartPayment(("termsAccepted", "true"))).GetProperty("redirectUrl").GetString()!;
        var transaction = await store.Use<PaytrailTransaction, IPaytrailTransactionService>(s => s.GetTransactionByPaytrailIdAsync(redirect.Split('/')[^1]));
        // With the cart emptied, placing the order from the cart fails on every attempt.
        await store.Run(async services => // the customer empties the cart before Paytrail's result arrives
        {
            var carts = services.GetRequiredService<Nop.Services.Orders.IShoppingCartService>();
            var customer = await services.GetRequiredService<ICustomerService>().GetCustomerByIdAsync(1);
            foreach (var line in await carts.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, 1))
                await carts.DeleteShoppingCartItemAsync(line);
        });

        // Four confirms each report Failed and leave the transaction OrderFailed, while the
        // attempt count rises 1, 2, 3 and then stays at 3 on the fourth.
        for (var attempt = 1; attempt <= 4; attempt++)
        {
            var result = await store.Use<PaytrailConfirmResult, IPaytrailPaymentManager>(manager => manager.ProcessPaymentResultAsync(transaction,
                new PaytrailPaymentData { Status = "ok", Amount = transaction.Amount, TransactionId = transaction.PaytrailTransactionId }, "test"));

            Assert.Equal(PaytrailConfirmState.Failed, result.State);
            var stored = await store.Transaction(transaction.Id);
            Assert.Equal((PaytrailTransactionStatus.OrderFailed, Math.Min(attempt, 3)), (stored.Status, stored.OrderAttempts));
        }
        Assert.Null(await store.Use<Order, Nop.Services.Orders.IOrderService>(orders => orders.GetOrderByGuidAsync(transaction.OrderGuid)));
    }
}
