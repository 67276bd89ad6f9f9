// Shared set-up of the tests: the Paytrail stand-in on a test server, the store host (with the plugin installed as
// the host installs it) on another, joined to each other, and browsers with cookies that do not follow redirects.
using System.Net;
using System.Text.Json;
using MelveVo.Plugin.Payments.PaytrailPayment;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using MelveVo.Plugin.Payments.PaytrailPayment.Helpers;
using MelveVo.Plugin.Payments.PaytrailPayment.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Http;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Paytrail.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PaytrailPayment.Tests;

/// <summary>One store with its own Paytrail stand-in. Use per test (StartAsync) or per class (IClassFixture).</summary>
public sealed class Store : IAsyncLifetime, IAsyncDisposable
{
    public const string Account = "375917";
    public const string Secret = "SAIPPUAKAUPPIAS";
    public const string OpProvider = "fdfb2a5f-25bf-4bb5-8c2d-85b213c45f5c";
    public const string ProviderField = "Payment.Plugin.Paytrail.ProviderId";

    private WebApplication _paytrail;
    private WebApplicationFactory<global::Program> _factory;

    static Store() => Environment.SetEnvironmentVariable("PAYTRAIL_API_URL", "https://paytrail.test");

    public PaytrailStandInState Paytrail { get; private set; }

    /// <summary>The plugin's calls to the stand-in: method, path, request body, answer status.</summary>
    public List<(string Method, string Path, string Body, int Status)> Calls { get; } = new();

    public CookieContainer Cookies { get; } = new();

    /// <summary>While set, the plugin's calls to the stand-in fail as in a network outage.</summary>
    public bool Offline { get; set; }

    /// <summary>The customer's (and admin's) browser on the store.</summary>
    public HttpClient Browser { get; private set; }

    /// <summary>The customer's browser on the stand-in's hosted pages.</summary>
    public HttpClient PaytrailBrowser { get; private set; }

    public IServiceProvider Services => _factory.Services;

    public static async Task<Store> StartAsync()
    {
        var store = new Store();
        await store.InitializeAsync();
        return store;
    }

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Logging.ClearProviders();
        PaytrailStandIn.AddServices(builder.Services, builder.Configuration);
        builder.Services.AddHttpClient(PaytrailStandIn.CallbackClient).ConfigurePrimaryHttpMessageHandler(() => _factory.Server.CreateHandler());
        _paytrail = builder.Build();
        PaytrailStandIn.MapEndpoints(_paytrail);
        await _paytrail.StartAsync();
        var paytrailServer = _paytrail.GetTestServer();
        paytrailServer.BaseAddress = new Uri("https://localhost/");
        Paytrail = _paytrail.Services.GetRequiredService<PaytrailStandInState>();

        _factory = new WebApplicationFactory<global::Program>().WithWebHostBuilder(host =>
        {
            host.ConfigureLogging(logging => logging.ClearProviders());
            host.ConfigureTestServices(services => services.AddHttpClient(NopHttpDefaults.DefaultHttpClient)
                .ConfigurePrimaryHttpMessageHandler(() => new Recorder(paytrailServer.CreateHandler(), Calls, () => Offline)));
        });
        Browser = _factory.CreateDefaultClient(new Uri("http://localhost/"), new CookieHandler(Cookies));
        PaytrailBrowser = new HttpClient(paytrailServer.CreateHandler()) { BaseAddress = paytrailServer.BaseAddress };
    }

    public async Task DisposeAsync()
    {
        Browser?.Dispose();
        PaytrailBrowser?.Dispose();
        if (_factory != null)
            await _factory.DisposeAsync();
        if (_paytrail != null)
            await _paytrail.DisposeAsync();
    }

    async ValueTask IAsyncDisposable.DisposeAsync() => await DisposeAsync();

    #region Services

    /// <summary>Runs the action in a request scope of the store (the plugin resolves services through the request).</summary>
    public async Task<T> Run<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = Services.CreateScope();
        var accessor = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>();
        accessor.HttpContext = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        try
        {
            return await action(scope.ServiceProvider);
        }
        finally
        {
            accessor.HttpContext = null;
        }
    }

    public Task Run(Func<IServiceProvider, Task> action) => Run(async services => { await action(services); return 0; });

    public Task<T> Use<T, TService>(Func<TService, Task<T>> action) => Run(services => action(services.GetRequiredService<TService>()));

    public Task Settings(Action<PaytrailPaymentSettings> change) => Run(async services =>
    {
        var settingService = services.GetRequiredService<ISettingService>();
        var settings = await settingService.LoadSettingAsync<PaytrailPaymentSettings>();
        change(settings);
        await settingService.SaveSettingAsync(settings);
    });

    public Task<Order> Order(int id) => Use<Order, IOrderService>(orders => orders.GetOrderByIdAsync(id));

    public async Task<string> Notes(int orderId) => string.Join("\n",
        (await Use<IList<OrderNote>, IOrderService>(orders => orders.GetOrderNotesByOrderIdAsync(orderId))).Select(n => n.Note));

    public Task<IList<PaytrailTransaction>> Transactions(Guid orderGuid) =>
        Use<IList<PaytrailTransaction>, IPaytrailTransactionService>(service => service.GetTransactionsByOrderGuidAsync(orderGuid));

    public Task<PaytrailTransaction> Transaction(int id) =>
        Use<PaytrailTransaction, IPaytrailTransactionService>(service => service.GetTransactionByIdAsync(id));

    public Task Save(PaytrailTransaction transaction) =>
        Use<int, IPaytrailTransactionService>(async service => { await service.UpdateTransactionAsync(transaction); return 0; });

    public Task<IList<PaytrailRefund>> Refunds(int orderId) =>
        Use<IList<PaytrailRefund>, IPaytrailTransactionService>(service => service.GetRefundsByOrderIdAsync(orderId));

    public Payment StandInPayment(string transactionId) => Paytrail.Locked(payments => payments.Single(p => p.TransactionId == transactionId));

    #endregion

    #region Pages

    public Task<HttpResponseMessage> Get(string url) => Browser.GetAsync(url);

    public Task<HttpResponseMessage> Post(string url, params (string Name, string Value)[] form) =>
        Browser.PostAsync(url, new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Name, f.Value))));

    /// <summary>Follows the store's redirects (at most five) and returns the page's text.</summary>
    public async Task<string> Page(HttpResponseMessage response)
    {
        for (var i = 0; i < 5 && response.StatusCode is HttpStatusCode.Redirect or HttpStatusCode.Found; i++)
            response = await Browser.GetAsync(response.Headers.Location);
        return WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());
    }

    /// <summary>Fills the current customer's cart with the lines (default: the seeded ones, 73.15 EUR) when it is empty.</summary>
    public async Task FillCart(params (int Product, int Quantity)[] lines)
    {
        if (!(await Page(await Get("/cart"))).Contains("id=\"cart-empty\""))
            return;

        foreach (var (product, quantity) in lines.Length > 0 ? lines : [(1, 1), (2, 2), (3, 1)])
            Assert.Equal(HttpStatusCode.Redirect, (await Get($"/cart/add?productId={product}&quantity={quantity}")).StatusCode);
    }

    /// <summary>Starts an after-payment payment (the Pay button); returns the JSON answer.</summary>
    public async Task<JsonElement> StartPayment(params (string Name, string Value)[] form)
    {
        await FillCart();
        var answer = await Post("/plugins/paytrail/startpayment/", form);
        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        return JsonDocument.Parse(await answer.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>Confirms the checkout (before payment): the order is placed and the browser is sent to the redirect handler, whose answer is returned.</summary>
    public async Task<(Order Order, HttpResponseMessage Answer)> Checkout(string providerId = null)
    {
        await FillCart();
        var confirm = await Post("/checkout/confirm", providerId == null ? [] : [(ProviderField, providerId)]);
        Assert.Equal(HttpStatusCode.Redirect, confirm.StatusCode);
        Assert.Contains("/plugins/paytrail/redirecthandler", confirm.Headers.Location.OriginalString);
        var orderId = int.Parse(QueryHelpers.ParseQuery(new Uri(Browser.BaseAddress, confirm.Headers.Location).Query)["orderId"]);
        return (await Order(orderId), await Browser.GetAsync(confirm.Headers.Location));
    }

    /// <summary>Checks out and returns the order and the stand-in's hosted page the customer was sent to.</summary>
    public async Task<(Order Order, Uri HostedPage)> CheckoutToPaytrail()
    {
        var (order, answer) = await Checkout();
        Assert.Equal(HttpStatusCode.Redirect, answer.StatusCode);
        return (order, answer.Headers.Location);
    }

    /// <summary>Settles the payment on the hosted page (pay, cancel or pending); returns where Paytrail sends the customer.</summary>
    public async Task<Uri> OnHostedPage(Uri hostedPage, string action)
    {
        var answer = await PaytrailBrowser.GetAsync(QueryHelpers.AddQueryString(hostedPage.ToString(), "action", action));
        Assert.Equal(HttpStatusCode.Redirect, answer.StatusCode);
        return answer.Headers.Location;
    }

    /// <summary>A paid before-payment order: checkout, pay on the hosted page, return to the store.</summary>
    public async Task<Order> PaidOrder()
    {
        var (order, hostedPage) = await CheckoutToPaytrail();
        await Browser.GetAsync(await OnHostedPage(hostedPage, "pay"));
        return await Order(order.Id);
    }

    /// <summary>Paytrail's signed checkout-* query for the transaction (as its redirects and callbacks carry), signed with the secret.</summary>
    public static string SignedQuery(string path, PaytrailTransaction transaction, string status, string secret = Secret,
        string algorithm = "sha256", Action<Dictionary<string, string>> change = null)
    {
        var values = new Dictionary<string, string>
        {
            ["checkout-account"] = Account,
            ["checkout-algorithm"] = algorithm,
            ["checkout-amount"] = transaction.Amount.ToString(),
            ["checkout-stamp"] = transaction.Stamp,
            ["checkout-reference"] = transaction.Reference,
            ["checkout-transaction-id"] = transaction.PaytrailTransactionId,
            ["checkout-status"] = status,
            ["checkout-provider"] = OpProvider
        };
        change?.Invoke(values);
        values["signature"] = PaytrailSignature.Compute(values, "", secret, algorithm);
        return QueryHelpers.AddQueryString(path, values);
    }

    #endregion

    /// <summary>Keeps what the plugin sends to the stand-in; fails the call while offline.</summary>
    private sealed class Recorder(HttpMessageHandler inner, List<(string, string, string, int)> calls, Func<bool> offline) : DelegatingHandler(inner)
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (offline())
                throw new HttpRequestException("Connection refused");
            var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
            var response = await base.SendAsync(request, cancellationToken);
            lock (calls)
                calls.Add((request.Method.Method, request.RequestUri!.AbsolutePath, body, (int)response.StatusCode));
            return response;
        }
    }

    /// <summary>A browser's cookies.</summary>
    private sealed class CookieHandler(CookieContainer cookies) : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var header = cookies.GetCookieHeader(request.RequestUri!);
            if (header.Length > 0)
                request.Headers.Add("Cookie", header);
            var response = await base.SendAsync(request, cancellationToken);
            if (response.Headers.TryGetValues("Set-Cookie", out var values))
                foreach (var value in values)
                    cookies.SetCookies(request.RequestUri, value);
            return response;
        }
    }
}
