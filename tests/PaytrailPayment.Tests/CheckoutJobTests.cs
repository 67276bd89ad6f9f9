// The plugin's checkout jobs: checkout payment info, the two checkout modes, the return from Paytrail,
// the payment callback, the items sent, the additional fee and the provider form.
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.PaytrailPayment;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using MelveVo.Plugin.Payments.PaytrailPayment.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Orders;
using NopHost;
using Xunit;

namespace PaytrailPayment.Tests;

public class CheckoutJobTests
{
    private const string Invoice = "b7826714-272d-45fe-b6cf-9518c87635d9";

    private static string TransactionIdOf(Uri hostedPage) => hostedPage.Segments[2].TrimEnd('/');

    [Fact]
    public async Task payment_info_shows_tip_and_methods_for_the_cart_amount_pay_button_and_terms_after_payment_and_missing_credentials()
    {
        await using var store = await Store.StartAsync();
        await store.Settings(s => s.RedirectionTip = "Pay with your bank");
        // The customer cookie switches the browser to customer 2, whose cart is filled next.
        store.Cookies.Add(new Uri("http://localhost/"), new Cookie(StoreServices.CustomerCookie, "2"));
        // FillCart takes pairs of product id and quantity.
        await store.FillCart((2, 1)); // 4.96 EUR: too little for an invoice
        store.Offline = true; // a short outage: no methods while it lasts, and they are back after it
        Assert.DoesNotContain(Store.OpProvider, AdminJobTests.PaymentInfo(await store.Page(await store.Get("/checkout"))));
        store.Offline = false;

        // Back online, the methods are fetched again; the empty list from the outage is not kept.
        var beforePayment = AdminJobTests.PaymentInfo(await store.Page(await store.Get("/checkout")));
        Assert.Contains("Pay with your bank", beforePayment);
        Assert.Contains($"name=\"{Store.ProviderField}\" value=\"{Store.OpProvider}\"", beforePayment);
        Assert.DoesNotContain(Invoice, beforePayment);
        // Before the mode is switched, the payment info has no pay button of its own.
        Assert.DoesNotContain("id=\"paytrail-pay\"", beforePayment);
        // Two more of product 2 make three in all: 3 × 4.96 = 14.88 EUR, which brings the invoice
        // method into the list.
        await store.Get("/cart/add?productId=2&quantity=2"); // 14.88 EUR: the invoice's minimum is reached
        Assert.Contains(Invoice, AdminJobTests.PaymentInfo(await store.Page(await store.Get("/checkout"))));

        // In AfterPayment mode the payment info carries its own pay button, which points at
        // startpayment, and a terms checkbox.
        await store.Settings(s => s.CreateOrderMode = CreateOrderMode.AfterPayment);
        var afterPayment = AdminJobTests.PaymentInfo(await store.Page(await store.Get("/checkout")));
        Assert.Contains("id=\"paytrail-pay\" data-url=\"http://localhost/plugins/paytrail/startpayment\"", afterPayment);
        Assert.Contains("id=\"paytrail-terms-accepted\"", afterPayment);

        // With test mode off the store has no usable credentials, so the block shows a
        // configuration warning and no pay button.
        await store.Settings(s => s.TestMode = false);
        var unconfigured = AdminJobTests.PaymentInfo(await store.Page(await store.Get("/checkout")));
        Assert.Contains("class=\"paytrail-warning\">Paytrail payments are not configured for this store.", unconfigured);
        Assert.DoesNotContain("id=\"paytrail-pay\"", unconfigured);
    }

    [Fact]
    public async Task before_payment_confirm_places_a_pending_order_creates_the_payment_and_sends_the_customer_to_paytrail()
    {
        await using var store = await Store.StartAsync();

        // CheckoutToPaytrail confirms the order and returns it together with the hosted page URL
        // the customer is sent to.
        var (order, hostedPage) = await store.CheckoutToPaytrail();

        Assert.StartsWith("https://paytrail.test/pay/", hostedPage.ToString());
        var transactionId = TransactionIdOf(hostedPage);
        Assert.Equal(PaymentStatus.Pending, order.PaymentStatus);
        Assert.Equal(PluginLog.SystemName, order.PaymentMethodSystemName);
        var transaction = Assert.Single(await store.Transactions(order.OrderGuid));
        Assert.Equal(PaytrailTransactionStatus.Created, transaction.Status);
        Assert.Equal(transactionId, transaction.PaytrailTransactionId);
        Assert.Equal(order.Id, transaction.OrderId);
        var payment = store.StandInPayment(transactionId);
        Assert.Equal((7315, transaction.Stamp, "new"), (payment.Amount, payment.Stamp, payment.Status));
        Assert.Contains($"Paytrail: payment created (transaction {transactionId}, 73.15 EUR", await store.Notes(order.Id));

        store.Cookies.Add(new Uri("http://localhost/"), new Cookie(StoreServices.CustomerCookie, "2"));
        // With customer 2's cookie, both another customer's order and an order id that does not
        // exist end at the login page.
        foreach (var refused in new[] { order.Id, 999 }) // another customer's order, an unknown order: a challenge
            Assert.Equal("/Account/Login", (await store.Get($"/plugins/paytrail/redirecthandler?orderId={refused}")).Headers.Location?.AbsolutePath);
        // Only the original checkout created a payment. The refused redirect requests made no call
        // to /payments.
        Assert.Single(store.Calls, c => c.Path == "/payments");
    }

    [Fact]
    public async Task after_payment_start_checks_terms_creates_a_cart_payment_and_reuses_the_order_guid()
    {
        await using var store = await Store.StartAsync();
        await store.Settings(s => s.CreateOrderMode = CreateOrderMode.AfterPayment);

        // When the terms are not accepted, the start is refused with a JSON error and no payment
        // is created.
        Assert.Equal("Please accept the terms of service.", (await store.StartPayment(("termsAccepted", "false"))).GetProperty("error").GetString());
        Assert.DoesNotContain(store.Calls, c => c.Path == "/payments");

        // Two starts on the same cart give two hosted pages.
        var first = new Uri((await store.StartPayment(("termsAccepted", "true"))).GetProperty("redirectUrl").GetString()!);
        var second = new Uri((await store.StartPayment(("termsAccepted", "true"))).GetProperty("redirectUrl").GetString()!);

        var transactions = await store.Use<PaytrailTransaction[], IPaytrailTransactionService>(async service => new[]
        {
            await service.GetTransactionByPaytrailIdAsync(TransactionIdOf(first)),
            await service.GetTransactionByPaytrailIdAsync(TransactionIdOf(second))
        });
        Assert.All(transactions, t =>
        {
            // In AfterPayment mode no order exists yet, so OrderId is 0, and each transaction
            // carries a cart fingerprint.
            Assert.Equal((CreateOrderMode.AfterPayment, PaytrailTransactionStatus.Created, 0, 7315L), (t.Mode, t.Status, t.OrderId, t.Amount));
            Assert.False(string.IsNullOrEmpty(t.CartFingerprint));
        });
        // Both payments share one order GUID but have different stamps, and no order with that
        // GUID exists yet.
        Assert.Equal(transactions[0].OrderGuid, transactions[1].OrderGuid);
        Assert.NotEqual(transactions[0].Stamp, transactions[1].Stamp);
        Assert.Null(await store.Use<Order, IOrderService>(orders => orders.GetOrderByGuidAsync(transactions[0].OrderGuid)));
    }

    [Theory]
    [InlineData(CreateOrderMode.BeforePayment)]
    [InlineData(CreateOrderMode.AfterPayment)]
    public async Task paid_return_marks_the_order_paid_with_notes_and_shows_checkout_completed(CreateOrderMode mode)
    {
        await using var store = await Store.StartAsync();
        await store.Settings(s => s.CreateOrderMode = mode);
        // BeforePayment reaches Paytrail through a placed order; AfterPayment reaches it through
        // the JSON answer from startpayment.
        var hostedPage = mode == CreateOrderMode.BeforePayment
            ? (await store.CheckoutToPaytrail()).HostedPage
            : new Uri((await store.StartPayment(("termsAccepted", "true"))).GetProperty("redirectUrl").GetString()!);

        // Paying on the hosted page gives the return URL, which the store's browser then follows.
        var answer = await store.Browser.GetAsync(await store.OnHostedPage(hostedPage, "pay"));

        Assert.Equal(HttpStatusCode.Redirect, answer.StatusCode);
        // In both modes the transaction links to the order. The next asserts show that the order
        // uses the transaction's OrderGuid.
        var transaction = await store.Use<PaytrailTransaction, IPaytrailTransactionService>(s => s.GetTransactionByPaytrailIdAsync(TransactionIdOf(hostedPage)));
        var order = await store.Order(transaction.OrderId);
        Assert.Equal($"/checkout/completed/{order.Id}", answer.Headers.Location?.OriginalString);
        Assert.Equal(transaction.OrderGuid, order.OrderGuid);
        Assert.Equal((PaymentStatus.Paid, PaytrailTransactionStatus.Paid), (order.PaymentStatus, transaction.Status));
        var notes = await store.Notes(order.Id);
        Assert.Contains($"Mode: {mode}", notes);
        Assert.Contains("Amount: 73.15 EUR", notes);
        Assert.Contains("Source: Return", notes);
        Assert.Contains("Order has been marked as paid", notes);
        // A completed payment leaves the cart empty.
        Assert.Contains("id=\"cart-empty\"", await store.Page(await store.Get("/cart")));
    }

    [Fact]
    public async Task cancelled_return_shows_the_error_page_and_an_unsettled_return_the_refreshing_pending_page()
    {
        await using var store = await Store.StartAsync();
        var (order, hostedPage) = await store.CheckoutToPaytrail();

        // Visiting the success return before Paytrail has settled the payment shows the pending
        // page.
        var pending = await store.Page(await store.Get($"/plugins/paytrail/returnsuccess/?orderGuid={order.OrderGuid}"));
        Assert.Contains("id=\"paytrail-pending\"", pending);
        // The pending page refreshes after 3 seconds to the same URL with attempt=1.
        Assert.Matches($"http-equiv=\"refresh\" content=\"3;url=http://localhost/plugins/paytrail/returnsuccess\\?orderGuid={order.OrderGuid}&attempt=1\"", pending);

        // Cancelling on the hosted page comes back through the store with status 200 and a
        // warning.
        var cancelled = await store.Get((await store.OnHostedPage(hostedPage, "cancel")).PathAndQuery);
        Assert.Equal(HttpStatusCode.OK, cancelled.StatusCode);
        Assert.Contains("class=\"paytrail-warning\">The payment was cancelled or failed.", await store.Page(cancelled));
        // The order stays Pending, while the transaction becomes Failed.
        Assert.Equal(PaymentStatus.Pending, (await store.Order(order.Id)).PaymentStatus);
        Assert.Equal(PaytrailTransactionStatus.Failed, Assert.Single(await store.Transactions(order.OrderGuid)).Status);
    }

    [Fact]
    public async Task signed_callback_confirms_the_payment_bad_signature_is_400_busy_is_503_unknown_stamp_is_200()
    {
        await using var store = await Store.StartAsync();
        var (order, hostedPage) = await store.CheckoutToPaytrail();
        await store.OnHostedPage(hostedPage, "pay"); // the customer never comes back
        var transaction = Assert.Single(await store.Transactions(order.OrderGuid));
        const string callback = "/plugins/paytrail/callbacksuccess/";

        // A callback signed with another secret is answered 400 and leaves the order unchanged.
        Assert.Equal(HttpStatusCode.BadRequest, (await store.Get(Store.SignedQuery(callback, transaction, "ok", secret: "NotTheSecret"))).StatusCode);
        Assert.Equal(PaymentStatus.Pending, (await store.Order(order.Id)).PaymentStatus);

        store.Offline = true; // test mode re-reads the payment from Paytrail; when that fails, the signed callback's data stands
        // The callback is accepted and marks the order paid from the callback's own signed data.
        Assert.Equal(HttpStatusCode.OK, (await store.Get(Store.SignedQuery(callback, transaction, "ok"))).StatusCode);
        Assert.Equal(PaymentStatus.Paid, (await store.Order(order.Id)).PaymentStatus);
        Assert.Contains("Source: callback", await store.Notes(order.Id));
        store.Offline = false;

        // A signed callback whose stamp matches no transaction still gets 200.
        var unknown = Store.SignedQuery(callback, transaction, "ok", change: v => v["checkout-stamp"] = Guid.NewGuid().ToString());
        Assert.Equal(HttpStatusCode.OK, (await store.Get(unknown)).StatusCode);

        // another confirmation holds the order lock: Paytrail is asked to call again
        var release = new TaskCompletionSource();
        // The holder takes the order's creation lock, keyed by the order GUID, and keeps it until
        // release completes, with a one-minute limit.
        var holder = store.Use<bool, ILocker>(locker => locker.PerformActionWithLockAsync(
            string.Format(PaytrailDefaults.CreateOrderLockKey, order.OrderGuid), TimeSpan.FromMinutes(1), () => release.Task));
        // While the lock is held elsewhere, the callback is answered 503.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await store.Get(Store.SignedQuery(callback, transaction, "ok"))).StatusCode);
        release.SetResult();
        // The holder's locked action ran to completion, so it reports true.
        Assert.True(await holder);
    }

    [Fact]
    public async Task items_sum_exactly_to_the_amount_and_a_refused_item_list_falls_back_to_the_summary_line()
    {
        await using var store = await Store.StartAsync();
        var (order, _) = await store.CheckoutToPaytrail();

        // The body of the single /payments call is the detailed request.
        var detailed = JsonDocument.Parse(store.Calls.Single(c => c.Path == "/payments").Body).RootElement;
        var items = detailed.GetProperty("items").EnumerateArray().ToList();
        // The sum of unitPrice × units over all items equals the amount, in cents.
        Assert.Equal(detailed.GetProperty("amount").GetInt64(), items.Sum(i => i.GetProperty("unitPrice").GetInt64() * i.GetProperty("units").GetInt32()));
        // The first three items carry the products' SKUs in cart order.
        Assert.Equal(["GRINDER-1", "BREAD-2", "BOOK-3"], items.Take(3).Select(i => i.GetProperty("productCode").GetString()));
        Assert.Equal(PaytrailItemsMode.Detailed, Assert.Single(await store.Transactions(order.OrderGuid)).ItemsMode);

        // a line of more than 999 999.99 EUR (offset by a trade-in credit): Paytrail refuses the item list, not the amount
        var products = await store.Use<int[], IRepository<Product>>(async repository =>
        {
            // 1 000 000 + (-999 990) gives a 10.00 EUR cart, while the gold line alone is over the
            // item price limit.
            var gold = new Product { Name = "Gold bar", Sku = "GOLD", Price = 1_000_000m, Published = true };
            var credit = new Product { Name = "Trade-in credit", Sku = "CREDIT", Price = -999_990m, Published = true };
            await repository.InsertAsync(gold);
            await repository.InsertAsync(credit);
            return [gold.Id, credit.Id];
        });
        await store.FillCart((products[0], 1), (products[1], 1));
        // The recorded calls are cleared so that only this checkout's requests are counted.
        store.Calls.Clear();
        var (summaryOrder, answer) = await store.Checkout();

        Assert.Equal(HttpStatusCode.Redirect, answer.StatusCode);
        // The first /payments request is refused with 400; the retry with the summary line is
        // accepted with 201.
        Assert.Equal([400, 201], store.Calls.Where(c => c.Path == "/payments").Select(c => c.Status));
        var summary = JsonDocument.Parse(store.Calls.Last(c => c.Path == "/payments").Body).RootElement;
        var line = Assert.Single(summary.GetProperty("items").EnumerateArray());
        // The summary line carries the whole 1000 cents as one unit, equal to the amount.
        Assert.Equal(("SUMMARY", 1000L, 1000L), (line.GetProperty("productCode").GetString(), line.GetProperty("unitPrice").GetInt64(), summary.GetProperty("amount").GetInt64()));
        Assert.Equal(PaytrailItemsMode.Summary, Assert.Single(await store.Transactions(summaryOrder.OrderGuid)).ItemsMode);
    }

    [Theory]
    [InlineData(5, false, "5.00", 7815)]
    [InlineData(10, true, "7.32", 8047)] // 10 % of 73.15
    public async Task additional_fee_is_added_to_the_order_total_and_charged(int fee, bool percentage, string shownFee, long charged)
    {
        await using var store = await Store.StartAsync();
        // Sets the fee amount and whether it counts as a percentage of the cart.
        await store.Settings(s => (s.AdditionalFee, s.AdditionalFeePercentage) = (fee, percentage));

        // The fee already shows on the checkout page before the order is placed.
        Assert.Contains($"id=\"cart-fee\">{shownFee}<", await store.Page(await store.Get("/checkout")));
        var (order, hostedPage) = await store.CheckoutToPaytrail();

        // With a fixed fee, 73.15 + 5.00 = 78.15, so 7815 cents. With a percentage, 10 % of 73.15
        // = 7.315, shown as 7.32, and 80.47 gives 8047 cents. The order total is the charged
        // amount divided by 100.
        Assert.Equal(charged / 100m, order.OrderTotal);
        Assert.Equal(decimal.Parse(shownFee, System.Globalization.CultureInfo.InvariantCulture), order.PaymentMethodAdditionalFeeInclTax);
        Assert.Equal(charged, Assert.Single(await store.Transactions(order.OrderGuid)).Amount);
        Assert.Equal(charged, store.StandInPayment(TransactionIdOf(hostedPage)).Amount);
    }

    [Fact]
    public async Task chosen_provider_gets_a_form_that_posts_its_signed_parameters_to_its_url()
    {
        await using var store = await Store.StartAsync();

        // Choosing a provider at checkout answers 200 with a form page instead of a redirect.
        var (order, answer) = await store.Checkout(Store.OpProvider);

        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        var page = await store.Page(answer);
        var transaction = Assert.Single(await store.Transactions(order.OrderGuid));
        // The form posts to the hosted payment path followed by the provider id.
        var action = $"https://paytrail.test/pay/{transaction.PaytrailTransactionId}/{Store.OpProvider}";
        Assert.Contains($"<form id=\"paytrail-provider-form\" method=\"post\" action=\"{action}\">", page);
        // The hidden inputs are collected as name and value pairs. They include the signature and
        // the transaction's stamp.
        var fields = Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]+)\" value=\"([^\"]*)\" />")
            .Select(m => new KeyValuePair<string, string>(m.Groups[1].Value, m.Groups[2].Value)).ToList();
        Assert.Contains(fields, f => f.Key == "signature");
        Assert.Contains(new KeyValuePair<string, string>("checkout-stamp", transaction.Stamp), fields);

        // Paytrail's browser posts the fields plus action=pay, as a form submit would, and gets a
        // redirect back to the store.
        var posted = await store.PaytrailBrowser.PostAsync(action, new FormUrlEncodedContent(fields.Append(new("action", "pay"))));
        Assert.Equal(HttpStatusCode.Redirect, posted.StatusCode);
        // Following that redirect in the store's browser completes the return.
        await store.Browser.GetAsync(posted.Headers.Location!.PathAndQuery);
        Assert.Equal(PaymentStatus.Paid, (await store.Order(order.Id)).PaymentStatus);
        // The transaction records the provider the payment was made with.
        Assert.Equal(Store.OpProvider, Assert.Single(await store.Transactions(order.OrderGuid)).PaidProvider);
    }
}
