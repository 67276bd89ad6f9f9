/*
 * Creates Paytrail payments in two ways: for an existing order (before-payment) or for a cart
 * whose order is not yet placed (after-payment, from a prepared quote). Both paths check
 * credentials, build a PaytrailTransaction, turn it into a request with BuildCreatePaymentRequest,
 * choose the item lines with BuildItemsAsync and then hand over to PostOrFinishAsync.
 * PostOrFinishAsync stores the transaction before calling Paytrail, retries once with a summary
 * line when detailed items fail validation, and marks the transaction as an error on any failure.
 * Only the order path then writes the Paytrail transaction id back to the order and adds an order
 * note.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain.Api;
using MelveVo.Plugin.Payments.PaytrailPayment.Helpers;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Services
{
    /// <summary>
    /// Runs the Paytrail transaction lifecycle.
    /// </summary>
    public partial class PaytrailPaymentManager : IPaytrailPaymentManager
    {
        #region Create

        /// <summary>
        /// Creates a transaction for an existing order (mode before-payment).
        /// </summary>
        public virtual async Task<(PaytrailTransaction Transaction, PaytrailCreatePaymentResponse Response)> CreatePaymentForOrderAsync(Order order,
            Customer customer, PaytrailCallbackUrls redirectUrls)
        {
            // A null order fails at once, before settings or credentials are loaded.
            ArgumentNullException.ThrowIfNull(order);

            // Settings and credentials are taken per store, so an order from a store without
            // credentials throws a localized NopException.
            var settings = await LoadSettingsAsync(order.StoreId);
            if (!HasCredentials(settings))
                throw new NopException(await GetResourceAsync(PaytrailDefaults.ResourceNames.NoCredentials));

            // The amount comes back in minor units together with the rate used for the conversion;
            // the same rate is later passed to the item builder.
            var (amountMinor, rate) = await GetOrderAmountAsync(order, settings);

            var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
            // No delivery address is sent for pickup-in-store orders or orders without a shipping
            // address id.
            var shippingAddress = order.PickupInStore || !order.ShippingAddressId.HasValue
                ? null
                : await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value);

            var language = await GetLanguageAsync(order.CustomerLanguageId);
            // A customer passed in by the caller is used as is; otherwise the order's customer is
            // loaded.
            customer ??= await _customerService.GetCustomerByIdAsync(order.CustomerId);
            // The currency is looked up by the Paytrail currency code; when it is not found,
            // CurrencyId is stored as 0.
            var currency = await _currencyService.GetCurrencyByCodeAsync(PaytrailDefaults.Currency);

            var providerId = GetSelectionFromOrder(order);
            // A provider that is not enabled in settings is cleared to an empty id, which the
            // debug log and the note show as "(all)".
            if (!IsProviderEnabled(settings, providerId))
                providerId = "";

            // The reference is the order's custom number cut to the maximum length, and falls back
            // to the numeric order id when truncation yields null.
            var transaction = new PaytrailTransaction
            {
                StoreId = order.StoreId,
                CustomerId = order.CustomerId,
                OrderGuid = order.OrderGuid,
                OrderId = order.Id,
                Mode = CreateOrderMode.BeforePayment,
                Stamp = BuildStamp(order.OrderGuid),
                Reference = PaytrailTextHelper.Truncate(order.CustomOrderNumber, PaytrailDefaults.ReferenceMaxLength) ?? order.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Amount = amountMinor,
                CurrencyCode = PaytrailDefaults.Currency,
                CurrencyRate = rate,
                OrderTotal = order.OrderTotal,
                ProviderId = providerId,
                Status = PaytrailTransactionStatus.Created,
                LanguageId = language?.Id ?? 0,
                CurrencyId = currency?.Id ?? 0
            };

            var request = await BuildCreatePaymentRequest(billingAddress, customer, redirectUrls, transaction,
                PaytrailLanguageHelper.Map(language?.LanguageCulture), shippingAddress, settings);

            // Item data is only read when items are to be sent. A failure while reading is logged
            // as a warning and leaves the snapshot null, which makes BuildItemsAsync send a single
            // summary line instead of stopping the payment.
            PaytrailCartSnapshot snapshot = null;
            if (settings.SendItems)
                try
                {
                    snapshot = await PrepareSnapshotForOrderAsync(order);
                }
                catch (Exception exception)
                {
                    await _logger.WarningAsync($"Paytrail: items could not be read for order #{order.Id} ({exception.Message}), sending a summary instead.", exception);
                }

            var summaryText = $"Order {order.CustomOrderNumber}";
            await BuildItemsAsync(transaction, snapshot, summaryText, settings, request, rate, providerId);

            if (_debugMode)
                await LogDebugAsync($"Paytrail: creating before-payment for order #{order.Id}, stamp={transaction.Stamp}, amount={PaytrailAmount.Format(amountMinor)}, provider='{(string.IsNullOrEmpty(providerId) ? "(all)" : providerId)}', items={transaction.ItemsMode}, callbacks={request.CallbackUrls != null}");

            // If posting fails, the exception propagates from here, so the order below is not
            // updated and no note is written.
            var response = await PostOrFinishAsync(settings, transaction, request, snapshot, summaryText);

            // The order is reloaded before the authorization fields are written, so the caller's
            // instance is not the one saved.
            order = await _orderService.GetOrderByIdAsync(order.Id);
            order.AuthorizationTransactionId = response.TransactionId;
            order.AuthorizationTransactionResult = "Pending";
            await _orderService.UpdateOrderAsync(order);

            // The note records which item mode was finally used, which may be Summary even when
            // detailed lines were built, after a validation retry.
            await SaveOrderNoteAsync(order, $"Paytrail: payment created (transaction {response.TransactionId}, {PaytrailAmount.Format(transaction.Amount)}, stamp {transaction.Stamp}, reference {transaction.Reference}, provider '{(string.IsNullOrEmpty(providerId) ? "(all)" : providerId)}', items {transaction.ItemsMode}){(settings.TestMode ? " (test mode)" : "")}");

            return (transaction, response);
        }

        /// <summary>
        /// Creates a transaction for a cart whose order does not exist yet
        /// (mode after-payment), from a quote prepared beforehand.
        /// </summary>
        public virtual async Task<(PaytrailTransaction Transaction, PaytrailCreatePaymentResponse Response)> CreatePaymentForCartAsync(
            PaytrailCartQuote quote, IList<ShoppingCartItem> cart, Customer customer, Store store,
            PaytrailCallbackUrls redirectUrls, string providerId)
        {
            // A null quote throws, and an empty or null cart throws a localized NopException
            // before any settings are loaded.
            ArgumentNullException.ThrowIfNull(quote);
            if (cart == null || !cart.Any())
                throw new NopException(await GetResourceAsync(PaytrailDefaults.ResourceNames.CartEmpty));

            var settings = await LoadSettingsAsync(store.Id);
            if (!HasCredentials(settings))
                throw new NopException(await GetResourceAsync(PaytrailDefaults.ResourceNames.NoCredentials));

            // The selection is checked here before anything is sent.
            providerId = (providerId ?? "").Trim();
            // The trimmed provider must pass the id format check and be enabled; otherwise it
            // becomes empty. For example, " paypal " is trimmed before the check.
            if (!PaytrailTextHelper.IsProviderId(providerId) || !IsProviderEnabled(settings, providerId))
                providerId = "";

            var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
            Address shippingAddress = null;
            // A shipping address is only looked up when the cart needs shipping and no pickup
            // point is selected; the pickup point is only read when pickup in store is allowed.
            if (await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart))
            {
                var pickup = _shippingSettings.AllowPickupInStore
                    ? await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer,
                        NopCustomerDefaults.SelectedPickupPointAttribute, store.Id)
                    : null;
                if (pickup == null)
                    shippingAddress = await _customerService.GetCustomerShippingAddressAsync(customer);
            }

            // OrderId is 0 because no order exists yet. The quote's OrderGuid drives both the
            // stamp and the merchant reference, and the cart fingerprint is kept with the
            // transaction.
            var transaction = new PaytrailTransaction
            {
                StoreId = store.Id,
                CustomerId = customer.Id,
                OrderGuid = quote.OrderGuid,
                OrderId = 0,
                Mode = CreateOrderMode.AfterPayment,
                Stamp = BuildStamp(quote.OrderGuid),
                Reference = GetMerchantReference(quote.OrderGuid),
                Amount = quote.AmountMinor,
                CurrencyCode = PaytrailDefaults.Currency,
                CurrencyRate = quote.Rate,
                OrderTotal = quote.OrderTotal,
                ProviderId = providerId,
                Status = PaytrailTransactionStatus.Created,
                CartFingerprint = quote.Fingerprint,
                LanguageId = quote.LanguageId,
                CurrencyId = quote.CurrencyId
            };

            var request = await BuildCreatePaymentRequest(billingAddress, customer, redirectUrls, transaction,
                quote.Language, shippingAddress, settings);

            // The summary text names the merchant reference, since there is no custom order number
            // yet.
            var summaryText = $"Order {transaction.Reference}";
            await BuildItemsAsync(transaction, quote.Snapshot, summaryText, settings, request, quote.Rate, providerId);

            if (_debugMode)
                await LogDebugAsync($"Paytrail: creating after-payment transaction for customer {customer.Id}, quote {quote.OrderGuid}, reused={quote.Reused}, stamp={transaction.Stamp}, amount={PaytrailAmount.Format(quote.AmountMinor)}, provider='{(string.IsNullOrEmpty(providerId) ? "(all)" : providerId)}', items={transaction.ItemsMode}, callbacks={request.CallbackUrls != null}");

            // Unlike the order path, no order fields or notes are written here; only the stored
            // transaction records the outcome.
            var response = await PostOrFinishAsync(settings, transaction, request, quote.Snapshot, summaryText);

            return (transaction, response);
        }

        /// <summary>
        /// Stores the transaction and posts the payment to Paytrail. When Paytrail rejects the item lines, the payment
        /// is posted once more with the summary line. On failure the transaction is marked as an error.
        /// </summary>
        private async Task<PaytrailCreatePaymentResponse> PostOrFinishAsync(PaytrailPaymentSettings settings, PaytrailTransaction transaction,
            PaytrailCreatePaymentRequest request, PaytrailCartSnapshot snapshot, string summaryText)
        {
            // The status is reset to Created before inserting, so a stored row always starts in
            // that state.
            transaction.Status = PaytrailTransactionStatus.Created;
            // The row is inserted before the call so that a failure below can still be recorded on
            // it.
            await _paytrailTransactionService.InsertTransactionAsync(transaction);

            var credentials = GetCredentials(settings);
            try
            {
                PaytrailCreatePaymentResponse response;
                try
                {
                    // A validation error in Detailed mode is caught just below; any other
                    // exception goes to the outer handler.
                    response = await _client.CreatePaymentAsync(credentials, request);
                }
                catch (PaytrailException exception) when (exception.IsValidation && transaction.ItemsMode == PaytrailItemsMode.Detailed)
                {
                    // The retry replaces the items with one summary line and switches the mode to
                    // Summary. A failure of this second call is not caught here and reaches the
                    // outer handler.
                    await _logger.WarningAsync($"Paytrail rejected the item lines of {GetTransactionLabel(transaction)}, sending a summary line instead. {exception.Message}");
                    request.Items = BuildSummaryItems(transaction, snapshot, summaryText);
                    transaction.ItemsMode = PaytrailItemsMode.Summary;
                    response = await _client.CreatePaymentAsync(credentials, request);
                }

                // The Paytrail id and payment page link are saved only after a successful
                // response.
                transaction.PaytrailTransactionId = response.TransactionId;
                transaction.Href = response.Href;
                await _paytrailTransactionService.UpdateTransactionAsync(transaction);

                return response;
            }
            catch (Exception exception)
            {
                // The message is stored as the transaction note and the original exception is
                // rethrown with its stack trace.
                transaction.Status = PaytrailTransactionStatus.Error;
                transaction.Note = exception.Message;
                await _paytrailTransactionService.UpdateTransactionAsync(transaction);
                throw;
            }
        }

        #endregion

        #region Finalize and fail

        /// <summary>
        /// Saves an order note, logging it as an error when requested.
        /// </summary>
        public virtual async Task SaveOrderNoteAsync(Order order, string note, bool error = false, bool displayToCustomer = false)
        {
            // A null order is ignored silently, so no note is written and nothing is logged.
            if (order is null)
                return;

            // With error set, the note text is also written to the system log.
            if (error)
                await _logger.ErrorAsync(note);

            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = note,
                DisplayToCustomer = displayToCustomer,
                CreatedOnUtc = DateTime.UtcNow
            });
        }

        #endregion

        #region Utilities

        /// <summary>True when the value is a GUID.</summary>
        private static bool IsGuid(string value)
        {
            // Surrounding whitespace is ignored, and null, empty or blank values give false.
            return !string.IsNullOrWhiteSpace(value) && Guid.TryParse(value.Trim(), out _);
        }

        #endregion
    }
}
