/*
 * Drives the storefront side of Paytrail payments: starting a payment for an existing order
 * (RedirectHandler) or for a cart before any order exists (StartPayment), handling the customer's
 * browser return (ReturnHandler), and receiving server-to-server result and refund callbacks.
 * Every entry point first checks that the Paytrail processor is loaded and active. Payment
 * creation, query verification and state processing are handed to IPaytrailPaymentManager, and
 * transactions are looked up by order GUID through IPaytrailTransactionService. The return URLs
 * from CreateCallbackUrls carry the order GUID, which ReturnHandler uses to find the transactions;
 * the stamp in the query narrows this to one. Each outcome becomes a redirect to checkout
 * completed, a self-reloading pending page or an error view, while callbacks answer Ok, BadRequest
 * or 503.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain.Api;
using MelveVo.Plugin.Payments.PaytrailPayment.Helpers;
using MelveVo.Plugin.Payments.PaytrailPayment.Models;
using MelveVo.Plugin.Payments.PaytrailPayment.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Controllers
{
    /// <summary>
    /// PaytrailPayment plugin controller.
    /// </summary>
    public class PaytrailPaymentController : BasePaymentController
    {
        private readonly IPaytrailPaymentManager _paytrailPaymentManager;
        private readonly IPaytrailTransactionService _transactionService;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IOrderService _orderService;
        private readonly ILocalizationService _localizationService;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly IWebHelper _webHelper;
        private readonly ILogger _logger;
        private readonly OrderSettings _orderSettings;

        /// <summary>
        /// Read once in the constructor, so a settings change after this controller is created does
        /// not affect this instance.
        /// </summary>
        private readonly bool _showDebugInfo;

        /// <summary>
        /// Nullable: LogDebugAsync quietly skips logging when no logger instance is present.
        /// </summary>
        private readonly ZENDATRALogger? _zendatraLogger;

        #region Constructor

        public PaytrailPaymentController(
            IPaytrailPaymentManager paytrailPaymentManager,
            IPaytrailTransactionService transactionService,
            IPaymentPluginManager paymentPluginManager,
            IShoppingCartService shoppingCartService,
            IOrderService orderService,
            ILocalizationService localizationService,
            IWorkContext workContext,
            IStoreContext storeContext,
            IWebHelper webHelper,
            ILogger logger,
            OrderSettings orderSettings,
            PaytrailPaymentSettings paytrailPaymentSettings,
            ZENDATRALogger zendatraLogger)
        {
            _paytrailPaymentManager = paytrailPaymentManager;
            _transactionService = transactionService;
            _paymentPluginManager = paymentPluginManager;
            _shoppingCartService = shoppingCartService;
            _orderService = orderService;
            _localizationService = localizationService;
            _workContext = workContext;
            _storeContext = storeContext;
            _webHelper = webHelper;
            _logger = logger;
            _orderSettings = orderSettings;
            // Only the debug flag is taken from the settings here; per-store settings are loaded
            // later through the manager.
            _showDebugInfo = paytrailPaymentSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;

        }

        #endregion

        #region Private helpers

        /// <summary>
        /// Writes a debug message when debug mode is on.
        /// </summary>
        /// <param name="message">Message.</param>
        private async Task LogDebugAsync(string message)
        {
            // Both the debug flag and a logger are required; otherwise the message is dropped and
            // the task completes at once.
            if (_showDebugInfo && _zendatraLogger is not null)
                await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Whether this controller is allowed to process callbacks and start payments — that is,
        /// the Paytrail plugin is installed and active.
        /// </summary>
        private async Task<bool> IsPluginActiveAsync()
        {
            // False when nothing is loaded, when the loaded plugin is not a
            // PaytrailPaymentProcessor, or when it is installed but inactive.
            var method = await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName);
            return method is PaytrailPaymentProcessor processor &&
                   _paymentPluginManager.IsPluginActive(processor);
        }

        /// <summary>
        /// Resolves a locale by resource name for the current language.
        /// </summary>
        private Task<string> GetLocaleAsync(string resource) =>
            _localizationService.GetResourceAsync(resource);

        /// <summary>
        /// Builds an error view (warnings are already resolved from locales).
        /// </summary>
        private async Task<IActionResult> ShowErrorAsync(IList<string> warnings, string? returnUrl = null, string? returnText = null)
        {
            var model = new ErrorMessageModel { ReturnUrl = returnUrl, ReturnText = returnText };
            // A null list counts as empty, and blank warnings are dropped, so an all-blank list
            // renders the view with no warnings.
            foreach (var warning in (warnings ?? new List<string>()).Where(w => !string.IsNullOrWhiteSpace(w)))
                model.Warnings.Add(warning);

            // The view path is resolved at run time rather than hard-coded, so the same call works
            // wherever the helper finds the view.
            var viewPath = await ResolveViewPathHelper.GetViewPathAsync(PaytrailDefaults.ViewPaths.Error);
            return View(viewPath, model);
        }

        /// <summary>
        /// Builds an error view for a single warning.
        /// </summary>
        private Task<IActionResult> ShowErrorAsync(string warning, string? returnUrl = null, string? returnText = null) =>
            ShowErrorAsync(new List<string> { warning }, returnUrl, returnText);

        /// <summary>
        /// Returns an AJAX payload that tells the page where to go next.
        /// </summary>
        private IActionResult RedirectJson(string? redirectUrl) => Json(new { redirectUrl });

        /// <summary>
        /// Builds the storefront callback URLs sent to Paytrail.
        /// </summary>
        private PaytrailCallbackUrls CreateCallbackUrls(Guid orderGuid)
        {
            // The protocol of the current request is reused, so the callback URLs keep the scheme
            // the customer is browsing with.
            var protocol = _webHelper.GetCurrentRequestProtocol();
            // Both routes carry the order GUID, which ReturnHandler later receives as its
            // orderGuid argument to find the transactions.
            return new PaytrailCallbackUrls
            {
                Success = Url.RouteUrl(PaytrailDefaults.ReturnSuccessRoute, new { orderGuid }, protocol),
                Cancel = Url.RouteUrl(PaytrailDefaults.ReturnCancelRoute, new { orderGuid }, protocol)
            };
        }

        /// <summary>
        /// URL of the order details page.
        /// </summary>
        private string? OrderDetailsUrl(int orderId) => Url.RouteUrl("OrderDetails", new { orderId });

        /// <summary>
        /// Builds the failure (or refund) message with the given warnings filled in.
        /// </summary>
        private async Task<string> GetFailureMessageAsync(bool refunded, IEnumerable<string>? warnings)
        {
            // Null and blank warnings are removed before joining; for example ["A", "", "B"]
            // becomes "A<br />B".
            var details = string.Join("<br />", (warnings ?? Enumerable.Empty<string>()).Where(w => !string.IsNullOrWhiteSpace(w)));
            var template = await GetLocaleAsync(refunded ? PaytrailDefaults.Refunded : PaytrailDefaults.OrderFailed);
            // Newlines are replaced after formatting, so line breaks in both the locale template
            // and the inserted details become HTML breaks.
            return string.Format(template, details).Replace("\n", "<br />");
        }

        /// <summary>
        /// Shows the pending page that reloads the return address while the payment is processed.
        /// </summary>
        private async Task<IActionResult> ShowPendingPageAsync(Guid orderGuid, int attempt, Order? order, bool differentCustomer)
        {
            // The refresh URL carries attempt + 1, so each reload counts up; for example attempt 2
            // renders a link with attempt 3. Finished is set once the incoming attempt reaches
            // PendingMaxAttempts.
            var model = new PendingModel
            {
                RefreshUrl = Url.RouteUrl(PaytrailDefaults.ReturnSuccessRoute, new { orderGuid, attempt = attempt + 1 }, _webHelper.GetCurrentRequestProtocol()),
                RefreshSeconds = PaytrailDefaults.PendingRefreshSeconds,
                Finished = attempt >= PaytrailDefaults.PendingMaxAttempts
            };

            // A back link is offered only to the order's owner; a different or anonymous customer
            // gets the page without one.
            if (!differentCustomer)
            {
                if (order is not null)
                {
                    model.BackUrl = OrderDetailsUrl(order.Id);
                    model.BackText = await GetLocaleAsync(PaytrailDefaults.DefaultReturnText);
                }
                else
                {
                    // With no order yet, as happens before an order is created from a paid cart,
                    // the link goes to the customer's order list instead.
                    model.BackUrl = Url.RouteUrl("CustomerOrders");
                    model.BackText = await GetLocaleAsync(PaytrailDefaults.DefaultReturnText);
                }
            }

            var viewPath = await ResolveViewPathHelper.GetViewPathAsync(PaytrailDefaults.ViewPaths.Pending);
            return View(viewPath, model);
        }

        /// <summary>
        /// Redirects to the order completed page, or shows a message when the order belongs to another customer.
        /// </summary>
        private async Task<IActionResult> RedirectToOrderSuccessAsync(Order order, bool differentCustomer)
        {
            // A visitor who is not the owner sees only a message with the custom order number,
            // never the owner's order-completed page.
            if (differentCustomer)
            {
                var message = await GetLocaleAsync("Plugins.Payments.PaytrailPayment.OrderPaidByOtherCustomer");
                return await ShowErrorAsync(string.Format(message, order.CustomOrderNumber));
            }

            return RedirectToRoute("CheckoutCompleted", new { orderId = order.Id });
        }

        /// <summary>
        /// Renders the provider selection form that posts into Paytrail.
        /// </summary>
        private async Task<IActionResult> ShowProviderFormAsync(PaytrailProvider provider)
        {
            // The provider Id is shown when the provider has no usable name.
            var model = new ProviderFormModel
            {
                Url = provider.Url,
                ProviderName = string.IsNullOrWhiteSpace(provider.Name) ? provider.Id : provider.Name
            };

            // A null parameter list is treated as empty; fields without a name are skipped and a
            // null value is posted as an empty string.
            foreach (var param in provider.Parameters ?? new List<PaytrailFormField>())
            {
                if (!string.IsNullOrEmpty(param?.Name))
                    model.Parameters.Add(new ProviderFormModel.ProviderFormField(param.Name, param.Value ?? ""));
            }

            var viewPath = await ResolveViewPathHelper.GetViewPathAsync(PaytrailDefaults.ViewPaths.ProviderForm);
            return View(viewPath, model);
        }

        #endregion

        #region Redirect

        /// <summary>
        /// Customer visits here to start the Paytrail payment session. The handler redirects to Paytrail
        /// or shows the form of the chosen payment provider.
        /// </summary>
        public async Task<IActionResult> RedirectHandler(int orderId)
        {
            // Unlike StartPayment, this browser endpoint throws instead of returning an error
            // result when the plugin is unavailable.
            if (!await IsPluginActiveAsync())
                throw new NopException("Paytrail payment plugin cannot be loaded");

            var customer = await _workContext.GetCurrentCustomerAsync();
            var order = await _orderService.GetOrderByIdAsync(orderId);
            // The order must exist, belong to the current customer and not be deleted.
            if (order is null || order.Deleted || order.CustomerId != customer.Id)
                return Challenge();

            if (_showDebugInfo)
                await LogDebugAsync($"Redirect order {order.Id} (paymentStatus={order.PaymentStatus}, authTransactionId={order.AuthorizationTransactionId}");

            // Loaded once up front because every error view below links back to the order details
            // with this text.
            var backText = await GetLocaleAsync(PaytrailDefaults.DefaultReturnText);

            // Not a pending Paytrail order — an already-paid, cancelled or other order.
            if (order.PaymentStatus != PaymentStatus.Pending ||
                order.OrderStatus == OrderStatus.Cancelled ||
                !string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
            {
                // The template receives the custom order number and the localized payment status
                // as its two arguments.
                var msgTemplate = await GetLocaleAsync(PaytrailDefaults.OrderNotFoundOrAlreadyPaid);
                var paymentStatus = await _localizationService.GetLocalizedEnumAsync(order.PaymentStatus);
                return await ShowErrorAsync(string.Format(msgTemplate, order.CustomOrderNumber, paymentStatus), OrderDetailsUrl(order.Id), backText);
            }

            try
            {
                // A recent pending transaction that was already started is processed first, otherwise a create request is sent.
                var recentPending = (await _transactionService.GetTransactionsByOrderGuidAsync(order.OrderGuid))
                    .Where(t => (t.Status == PaytrailTransactionStatus.Created || t.Status == PaytrailTransactionStatus.Pending) &&
                                !string.IsNullOrWhiteSpace(t.PaytrailTransactionId))
                    .Take(3)
                    .ToList();

                // At most three matching transactions are checked, which caps the number of remote
                // status lookups before a new payment is created.
                foreach (var transaction in recentPending)
                {
                    PaytrailPaymentData? recentData = null;
                    // A PaytrailException during lookup is logged in debug mode only and the
                    // transaction is skipped, so a failed check never blocks a new payment.
                    try { recentData = await _paytrailPaymentManager.GetPaymentDataAsync(transaction); }
                    catch (PaytrailException pex)
                    {
                        await LogDebugAsync($"Order {order.Id}: verification of transaction {transaction.PaytrailTransactionId} skipped, {pex.Message}");
                    }

                    // Only payments that have been started are processed; any other transaction is
                    // left as it is.
                    if (recentData is null || !recentData.IsStarted)
                        continue;

                    var recentResult = await _paytrailPaymentManager.ProcessPaymentResultAsync(transaction, recentData, "Redirect");
                    // A Paid or Pending result with an order sends the customer to checkout
                    // completed. Any other result moves on to the next transaction and finally to
                    // a new payment.
                    if (recentResult.Order is not null && recentResult.State is PaytrailConfirmState.Paid or PaytrailConfirmState.Pending)
                        return RedirectToRoute("CheckoutCompleted", new { orderId = recentResult.Order.Id });
                }

                // A new payment is created with return URLs keyed by the order GUID, so the return
                // handler can find this transaction later.
                var (createTransaction, response) = await _paytrailPaymentManager.CreatePaymentForOrderAsync(order, customer, CreateCallbackUrls(order.OrderGuid));
                // When the manager picks a provider, its form is rendered and posts straight to
                // that provider. Otherwise the customer is redirected to the generic payment page
                // href.
                var chosenProvider = _paytrailPaymentManager.GetChosenProvider(response, createTransaction);

                if (_showDebugInfo)
                    await LogDebugAsync($"Order {order.Id}: created Paytrail payment, status={createTransaction.Stamp}, provider={(chosenProvider is not null ? chosenProvider.Id + " -> " + chosenProvider.Url : "(none, generic href)")}, href={response.Href}");

                if (chosenProvider is not null)
                    return await ShowProviderFormAsync(chosenProvider);

                return Redirect(response.Href);
            }
            catch (PaytrailException ex)
            {
                // Paytrail errors are logged with the request id and added as an order note before
                // the localized message is shown.
                await _logger.ErrorAsync($"ERROR paytrail order {order.Id}, {ex.Message} RequestId: {ex.RequestId}.", ex);
                await _paytrailPaymentManager.SaveOrderNoteAsync(order, "Paytrail error:" + ex.Message, false);

                var msgTemplate = await GetLocaleAsync(PaytrailDefaults.CantGetPaymentInfo);
                return await ShowErrorAsync(string.Format(msgTemplate, ex.Message), OrderDetailsUrl(order.Id), backText);
            }
            catch (NopException ex)
            {
                // A NopException message is shown to the customer as it is, after a debug log
                // entry only.
                await LogDebugAsync($"Order {order.Id}: {ex.Message}");
                return await ShowErrorAsync(ex.Message, OrderDetailsUrl(order.Id), backText);
            }
            catch (Exception ex)
            {
                // Any other exception is logged as an error and shown through the generic
                // payment-system message.
                await _logger.ErrorAsync($"Order {order.Id}: unexpected payment start error, {ex.Message}", ex);

                var msgTemplate = await GetLocaleAsync(PaytrailDefaults.CantGetPaymentInfoFromSystem);
                return await ShowErrorAsync(string.Format(msgTemplate, ex.Message), OrderDetailsUrl(order.Id), backText);
            }
        }

        #endregion

        #region StartPayment

        /// <summary>
        /// AJAX endpoint used on the one-page checkout: validates the cart and creates the Paytrail payment.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> StartPayment(string? provider, bool termsAccepted)
        {
            // This endpoint is called by AJAX, so failures come back as JSON errors rather than
            // thrown exceptions or views.
            if (!await IsPluginActiveAsync())
                return ErrorJson("Paytrail payment plugin is not enabled.");

            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var settings = await _paytrailPaymentManager.LoadSettingsAsync(store.Id);

            // Only AfterPayment mode pays from the cart before an order exists; other modes send
            // the page to the normal confirm route.
            if (settings.CreateOrderMode != CreateOrderMode.AfterPayment)
                return RedirectJson(Url.RouteUrl(PaytrailDefaults.CheckoutConfirmRoute));

            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, shoppingCartType: ShoppingCartType.ShoppingCart, storeId: store.Id);
            // An empty cart also returns the page to the confirm route, which handles that case
            // itself.
            if (!cart.Any())
                return RedirectJson(Url.RouteUrl(PaytrailDefaults.CheckoutConfirmRoute));

            // Terms are enforced only when the store setting asks for them on the confirm page.
            if (_orderSettings.TermsOfServiceOnOrderConfirmPage && !termsAccepted)
                return ErrorJson(await GetLocaleAsync(PaytrailDefaults.TermsNotAccepted));

            // Cart warnings are joined with newlines into one error message; any warning stops the
            // payment.
            var errors = await _paytrailPaymentManager.GetCartWarningsAsync(cart, customer, store, settings);
            if (errors.Any())
                return ErrorJson(string.Join(Environment.NewLine, errors));

            // Credentials are checked before any quote or network call is made.
            if (!_paytrailPaymentManager.HasCredentials(settings))
                return ErrorJson(await GetLocaleAsync(PaytrailDefaults.CantGetPaymentSettings));

            try
            {
                // The quote supplies the order GUID used in the callback URLs, since no order
                // exists yet; ReturnHandler later finds the transactions by this GUID.
                var quote = await _paytrailPaymentManager.BuildCartQuoteAsync(cart, customer, store, settings);
                // The provider requested by the page is passed through, and the manager decides
                // which provider, if any, is chosen from the response.
                var (createTransaction, response) = await _paytrailPaymentManager.CreatePaymentForCartAsync(quote, cart, customer, store, CreateCallbackUrls(quote.OrderGuid), provider);
                var chosenProvider = _paytrailPaymentManager.GetChosenProvider(response, createTransaction);

                if (_showDebugInfo)
                    await LogDebugAsync($"Customer {customer.Id}: StartPayment orderGuid={quote.OrderGuid}, reused={quote.Reused}, requestedProvider={provider}, stamp={createTransaction.Stamp}, provider={(chosenProvider is not null ? chosenProvider.Id : "(none, generic href)")}, href={response.Href}");

                if (chosenProvider is not null)
                {
                    // The page receives the form target and its fields to post itself, filtered
                    // the same way as in ShowProviderFormAsync.
                    return Json(new
                    {
                        form = new
                        {
                            action = chosenProvider.Url,
                            parameters = (chosenProvider.Parameters ?? new List<PaytrailFormField>())
                                .Where(p => !string.IsNullOrEmpty(p?.Name))
                                .Select(p => new { name = p.Name, value = p.Value ?? "" })
                        }
                    });
                }

                return RedirectJson(response.Href);
            }
            catch (PaytrailException ex)
            {
                // The catch blocks follow RedirectHandler's order and wording, but return JSON and
                // write no order note because no order exists.
                await _logger.ErrorAsync($"ERROR paytrail StartPayment customer {customer.Id}, {ex.Message} RequestId: {ex.RequestId}.", ex);
                return ErrorJson(string.Format(await GetLocaleAsync(PaytrailDefaults.CantGetPaymentInfo), ex.Message));
            }
            catch (NopException ex)
            {
                await LogDebugAsync($"Customer {customer.Id}: StartPayment failed, {ex.Message}");
                return ErrorJson(ex.Message);
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync($"Customer {customer.Id}: unexpected StartPayment error, {ex.Message}", ex);
                return ErrorJson(string.Format(await GetLocaleAsync(PaytrailDefaults.CantGetPaymentInfoFromSystem), ex.Message));
            }
        }

        #endregion

        #region Return (storefront redirect)

        /// <summary>
        /// Paytrail payment provider redirects customer here after payment. The returned transaction is resolved by
        /// matching the stamp echoed by Paytrail against all transactions of the order GUID.
        /// </summary>
        public async Task<IActionResult> ReturnHandler(Guid orderGuid, string result, int attempt = 0)
        {
            // Same availability rule as RedirectHandler: a browser return with the plugin off
            // throws.
            if (!await IsPluginActiveAsync())
                throw new NopException("Paytrail payment plugin cannot be loaded");

            var customer = await _workContext.GetCurrentCustomerAsync();
            // All transactions of the order GUID are loaded once and reused by both lookups below.
            var transactions = await _transactionService.GetTransactionsByOrderGuidAsync(orderGuid);

            PaytrailTransaction? transaction = null;
            PaytrailPaymentData? data = null;
            var noPaymentData = false;

            // A missing stamp yields an empty string after ToString, which skips the stamp path.
            var stamp = Request.Query[PaytrailCodes.QueryStamp].ToString().Trim();
            if (!string.IsNullOrWhiteSpace(stamp))
            {
                // The stamp must match exactly, including case.
                var transactionByStamp = transactions.FirstOrDefault(t =>
                    string.Equals(t.Stamp, stamp, StringComparison.Ordinal));

                if (transactionByStamp is not null)
                {
                    // The settings of the store that created the transaction are loaded, and the
                    // query is verified against them.
                    var storeSettings = await _paytrailPaymentManager.LoadSettingsAsync(transactionByStamp.StoreId);

                    // Query data is used only when verification succeeds. On a mismatch, a warning
                    // is logged and the transaction stays null, so the fallback below is used.
                    if (await _paytrailPaymentManager.VerifyQueryAsync(Request.Query, storeSettings))
                    {
                        transaction = transactionByStamp;
                        data = await _paytrailPaymentManager.ConfirmTestModeDataAsync(
                            storeSettings,
                            transaction,
                            _paytrailPaymentManager.GetPaymentDataFromQuery(Request.Query));

                        // A null result from the test-mode check marks the payment data as
                        // unavailable, which later leads to the pending page.
                        noPaymentData = data is null;
                    }
                    else
                    {
                        await _logger.WarningAsync($"Paytrail return: query signature mismatch for stamp '{stamp}'.");
                    }
                }
                else
                {
                    await LogDebugAsync($"Paytrail return: transaction could not be resolved by stamp '{stamp}' for order {orderGuid}. Order will be recovered and the payment state retrieved from Paytrail.");
                }
            }

            if (transaction is null)
            {
                // Fallback: a Paid transaction is preferred, otherwise the first one returned for
                // the GUID.
                transaction = transactions.FirstOrDefault(t => t.Status == PaytrailTransactionStatus.Paid)
                              ?? transactions.FirstOrDefault();

                // No remote lookup is made for Paid, Duplicate or Refunded transactions, so their
                // data stays null.
                if (transaction is not null &&
                    transaction.Status != PaytrailTransactionStatus.Paid &&
                    transaction.Status != PaytrailTransactionStatus.Duplicate &&
                    transaction.Status != PaytrailTransactionStatus.Refunded)
                {
                    // A failed lookup leaves data null and sets noPaymentData, which sends the
                    // customer to the pending page further down.
                    try { data = await _paytrailPaymentManager.GetPaymentDataAsync(transaction); }
                    catch (PaytrailException ex)
                    {
                        await LogDebugAsync($"Transaction {transaction.PaytrailTransactionId}: payment data retrieval failed on return, {ex.Message}");
                        data = null;
                    }

                    noPaymentData = data is null;
                }
            }

            var order = await _orderService.GetOrderByGuidAsync(orderGuid);
            // The owner comes from the transaction, then the order, then the current customer,
            // then 0; for example, with no transaction or order and customer 5, the owner is 5 and
            // differentCustomer is false.
            var ownerId = transaction?.CustomerId ?? order?.CustomerId ?? customer?.Id ?? 0;
            // A return in another session is still processed, but differentCustomer hides back
            // links and the owner's order pages.
            var differentCustomer = customer is null || customer.Id != ownerId;
            // An order that does not belong to the transaction's customer is refused outright.
            if (order is not null && order.CustomerId != ownerId)
                return Challenge();

            if (_showDebugInfo)
                await LogDebugAsync($"Return orderGuid={orderGuid}, result={result}, attempt={attempt}, stamp={transaction?.Stamp}, transactionStatus={transaction?.Status}, paytrailStatus={data?.Status}, origin={data?.Origin}, anonymous={differentCustomer}, orderExists={order?.Id}");

            if (transaction is null)
            {
                // Without any transaction, an existing order is treated as done and goes to the
                // success redirect.
                if (order is not null)
                    return await RedirectToOrderSuccessAsync(order, differentCustomer);

                var invalidMessage = await GetLocaleAsync(PaytrailDefaults.InvalidReturnCallback);
                var cartUrl = Url.RouteUrl("ShoppingCart");
                return await ShowErrorAsync(invalidMessage, cartUrl, await GetLocaleAsync(PaytrailDefaults.ReturnToCheckout));
            }

            var isAfterPayment = transaction.Mode == CreateOrderMode.AfterPayment;

            // Back links are withheld from other customers. Otherwise they point to the order
            // details, or to resuming checkout when no order exists yet.
            var backUrl = differentCustomer ? null : (order is not null ? OrderDetailsUrl(order.Id) : Url.RouteUrl(PaytrailDefaults.ResumeCheckoutRoute));
            var backText = await GetLocaleAsync(order is not null ? PaytrailDefaults.DefaultReturnText : PaytrailDefaults.ReturnToCheckout);

            // A transaction already marked Paid goes straight to success once an order is found,
            // by GUID or by the transaction's order id. With no order found it falls through to
            // processing.
            if (transaction.Status == PaytrailTransactionStatus.Paid)
            {
                if (order is null)
                    order = await _orderService.GetOrderByIdAsync(transaction.OrderId);

                if (order is not null)
                    return await RedirectToOrderSuccessAsync(order, differentCustomer);
            }

            // A refund with no order gets the refund message without processing.
            if (transaction.Status == PaytrailTransactionStatus.Refunded && order is null)
                return await ShowErrorAsync(await GetFailureMessageAsync(true, null), backUrl, backText);

            // After MaxOrderAttempts failed order creations with no order, the stored transaction
            // note is shown as the failure reason.
            if (transaction.Status == PaytrailTransactionStatus.OrderFailed &&
                transaction.OrderAttempts >= PaytrailDefaults.MaxOrderAttempts && order is null)
            {
                return await ShowErrorAsync(await GetFailureMessageAsync(false, new[] { transaction.Note }), backUrl, backText);
            }

            if (data is null)
            {
                // When the lookup failed or the transaction has no Paytrail id yet, the pending
                // page retries later instead of guessing.
                if (noPaymentData || string.IsNullOrWhiteSpace(transaction.PaytrailTransactionId))
                    return await ShowPendingPageAsync(orderGuid, attempt, order, differentCustomer);

                // Otherwise, the state stored on the transaction is used as payment data, marked
                // with the "database" origin.
                data = new PaytrailPaymentData
                {
                    Status = transaction.PaytrailStatus,
                    TransactionId = transaction.PaytrailTransactionId,
                    Origin = "database"
                };
            }

            // A new, unfinished payment waits on the pending page, unless the customer came back
            // with the cancel result, which goes on to processing.
            if (data.IsNew && !string.Equals(result, PaytrailCodes.ResultCancel, StringComparison.OrdinalIgnoreCase))
                return await ShowPendingPageAsync(orderGuid, attempt, order, differentCustomer);

            try
            {
                var processResult = await _paytrailPaymentManager.ProcessPaymentResultAsync(transaction, data, "Return");

                switch (processResult.State)
                {
                    case PaytrailConfirmState.Paid:
                    case PaytrailConfirmState.Pending:
                        if (processResult.Order is not null)
                            return await RedirectToOrderSuccessAsync(processResult.Order, differentCustomer);

                        // Paid or Pending without an order so far shows the pending page, which
                        // reloads until the order shows up or the attempts run out.
                        return await ShowPendingPageAsync(orderGuid, attempt, order, differentCustomer);

                    case PaytrailConfirmState.InProgress:
                        return await ShowPendingPageAsync(orderGuid, attempt, order, differentCustomer);

                    case PaytrailConfirmState.Failed:
                        // The Refunded flag chooses between the refund and the failure template;
                        // the manager's warnings fill it in.
                        return await ShowErrorAsync(await GetFailureMessageAsync(processResult.Refunded, processResult.Warnings), backUrl, backText);

                    case PaytrailConfirmState.NotPaid:
                        // When the order was created before payment, the customer is sent to that
                        // order; otherwise they are sent back to resume checkout.
                        if (!isAfterPayment && processResult.Order is not null)
                        {
                            var orderMessage = await GetLocaleAsync(PaytrailDefaults.PaymentFailed);
                            var orderUrl = differentCustomer ? null : OrderDetailsUrl(processResult.Order.Id);
                            return await ShowErrorAsync(orderMessage, orderUrl, await GetLocaleAsync(PaytrailDefaults.DefaultReturnText));
                        }

                        var checkoutMessage = await GetLocaleAsync(PaytrailDefaults.PaymentFailed);
                        var checkoutUrl = differentCustomer ? null : Url.RouteUrl(PaytrailDefaults.ResumeCheckoutRoute);
                        return await ShowErrorAsync(checkoutMessage, checkoutUrl, await GetLocaleAsync(PaytrailDefaults.ReturnToCheckout));

                    default:
                        // Unhandled states check for a refund without an order first, then show
                        // the manager's warnings or a generic retry message.
                        if (transaction.Status == PaytrailTransactionStatus.Refunded && processResult.Order is null)
                            return await ShowErrorAsync(await GetFailureMessageAsync(true, null), backUrl, backText);

                        var warnings = processResult.Warnings.Any()
                            ? processResult.Warnings
                            : new List<string> { await GetLocaleAsync(PaytrailDefaults.PaymentFailedRetry) };
                        return await ShowErrorAsync(warnings, backUrl, backText);
                }
            }
            catch (NoFoundOrderException ex)
            {
                // A missing order during processing is not an error for the customer; the pending
                // page keeps checking.
                await LogDebugAsync($"Paytrail order was not found with return arguments., {ex.Message}");
                return await ShowPendingPageAsync(orderGuid, attempt, order, differentCustomer);
            }
            catch (PaytrailException ex)
            {
                // Other Paytrail errors are logged against the order GUID and shown with the
                // localized payment-info message.
                await _logger.ErrorAsync($"ERROR Paytrail payment for order {orderGuid}, {ex.Message}", ex);

                var msgTemplate = await GetLocaleAsync(PaytrailDefaults.CantGetPaymentInfo);
                return await ShowErrorAsync(string.Format(msgTemplate, ex.Message), backUrl, backText);
            }
        }

        #endregion

        #region Callback (server to server)

        /// <summary>
        /// Paytrail payment provider sends the result to this address.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Callback(string result)
        {
            // The raw query is logged before the plugin check, so callbacks received while the
            // plugin is off are also recorded.
            await LogDebugAsync($"Callback result={result}, ip={_webHelper.GetCurrentIpAddress()}, raw={Request.QueryString}");

            // An inactive plugin answers Ok, so Paytrail does not keep retrying a callback that
            // cannot be handled.
            if (!await IsPluginActiveAsync())
                return Ok();

            try
            {
                var processResult = await _paytrailPaymentManager.ProcessCallbackAsync(Request.Query);
                // BadRequest rejects the callback, Retry answers 503 to request a later retry, and
                // every other result answers Ok.
                return processResult switch
                {
                    PaytrailCallbackResult.BadRequest => BadRequest(),
                    PaytrailCallbackResult.Retry => StatusCode(StatusCodes.Status503ServiceUnavailable),
                    _ => Ok()
                };
            }
            catch (NoFoundOrderException ex)
            {
                // A missing order is logged in debug mode only and then answered with Ok, like any
                // other exception.
                await LogDebugAsync("Callback processing: " + ex.Message);
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync($"ERROR Paytrail callback for stamp {Request.Query[PaytrailCodes.QueryStamp]}, {ex.Message}", ex);
                await LogDebugAsync("Callback processing error: " + ex.Message);
            }

            // Avoid endless retrying when the order can not be processed.
            return Ok();
        }

        #endregion

        #region RefundCallback (server to server)

        /// <summary>
        /// Paytrail servers notify this action about any refunds.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> RefundCallback(string result)
        {
            // Same flow as Callback, except that the result argument is also passed to the
            // manager.
            await LogDebugAsync($"RefundCallback result={result}, ip={_webHelper.GetCurrentIpAddress()}, raw={Request.QueryString}");

            if (!await IsPluginActiveAsync())
                return Ok();

            try
            {
                var processResult = await _paytrailPaymentManager.ProcessRefundCallbackAsync(Request.Query, result);
                return processResult switch
                {
                    PaytrailCallbackResult.BadRequest => BadRequest(),
                    PaytrailCallbackResult.Retry => StatusCode(StatusCodes.Status503ServiceUnavailable),
                    _ => Ok()
                };
            }
            catch (Exception ex)
            {
                // Every exception is logged as an error and then answered with Ok, so the refund
                // is not retried.
                await _logger.ErrorAsync($"Error Paytrail refund callback for stamp {Request.Query[PaytrailCodes.QueryStamp]}, {ex.Message}", ex);
                await LogDebugAsync("Refund callback processing error: " + ex.Message);
            }

            // Avoid endless retrying when the order can not be processed.
            return Ok();
        }

        #endregion
    }
}
