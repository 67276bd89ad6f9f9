/*
 * Turns a paid Paytrail transaction into a nopCommerce order built from the customer's current
 * cart in the given store. ProcessAndPlaceOrderAsync reloads the cart, selects this plugin as the
 * payment method and recomputes the total. It then compares a fresh cart fingerprint with the one
 * stored on the transaction. The transaction's OrderGuid is put into the session only while
 * PlaceOrderAsync runs. Every failure before placement adds localized text to the caller's
 * warnings and returns null. Once the order exists, errors in the later note and logging steps are
 * only logged, and the order is still returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using MelveVo.Plugin.Payments.PaytrailPayment.Helpers;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Http.Extensions;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Services
{
    public partial class PaytrailPaymentManager : IPaytrailPaymentManager
    {
        private async Task<Order?> ProcessAndPlaceOrderAsync(Customer customer, PaytrailTransaction transaction, Store store, IList<string> warnings)
        {
            // The cart is loaded for this store only. An empty cart yields null with a warning, so
            // the caller knows no order was placed.
            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
            if (!cart.Any())
            {
                warnings.Add(await GetResourceAsync("Plugins.DormeFenPayments.Paytrail.Errors.EmptyCart"));
                return null;
            }

            // The plugin's system name is saved as the selected payment method before the total is
            // computed. The total, which includes the payment method's additional fee, and the
            // order placed below then both refer to this plugin.
            await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);

            // Only the total is used from this tuple. A null total means nopCommerce could not
            // compute one, and placement stops with a warning.
            var (calcTotal, calcTotalDiscount, calcAppliedDiscounts, calcAppliedGiftCards, calcRedeemedPoints, calcRedeemedPointsAmount) =
                await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, usePaymentMethodAdditionalFee: true);

            if (!calcTotal.HasValue)
            {
                warnings.Add(await GetResourceAsync("Plugins.DormeFenPayments.Paytrail.Errors.CalculateTotal"));
                return null;
            }

            // The fingerprint is built from the same cart and total and compared ordinally with
            // the one saved when the transaction was created. A mismatch does not stop placement;
            // it only triggers the change note further down.
            var currentFingerprint = await PrepareCartFingerprintAsync(customer, store.Id, cart, calcTotal!.Value, PaytrailDefaults.Currency);
            var cartChanged = !string.Equals(currentFingerprint, transaction.CartFingerprint, StringComparison.Ordinal);

            // OrderGuid comes from the transaction, so the placed order carries the same GUID as
            // the Paytrail payment.
            var processPaymentRequest = new ProcessPaymentRequest
            {
                StoreId = store.Id,
                CustomerId = customer.Id,
                PaymentMethodSystemName = PluginLog.SystemName,
                OrderGuid = transaction.OrderGuid
            };

            ISession? session = null;

            // Reading Session in ASP.NET Core throws when session support is not configured. Any
            // exception here is treated the same as having no session.
            try { session = _httpContextAccessor.HttpContext?.Session; } catch { session = null; }

            if (session == null)
            {
                warnings.Add(await GetResourceAsync("Plugins.DormeFenPayments.Paytrail.Errors.PlaceOrder"));
                await _logger.WarningAsync($"{PluginLog.LogName} PaytrailPaymentManager - Session unavailable; falling back to in-memory ProcessPaymentRequest for reference {GetTransactionLabel(transaction)}.");
                return null;
            }

            // The OrderGuid stays in the session only for the PlaceOrderAsync call. The finally
            // block below removes it on success, on a failed result and on an exception, including
            // the early return inside the catch.
            await session.SetAsync(PaytrailDefaults.SessionToken, transaction.OrderGuid);

            PlaceOrderResult placeOrderResult;

            try
            {
                try
                {
                    placeOrderResult = await _orderProcessingService.PlaceOrderAsync(processPaymentRequest);
                }
                catch (Exception e)
                {
                    // The inner exception's message is used when there is one, otherwise the outer
                    // message. It fills the localized format string.
                    warnings.Add(string.Format(await GetResourceAsync("Plugins.DormeFenPayments.Paytrail.Errors.PlaceOrderException"), e.InnerException != null ? e.InnerException.Message : e.Message));
                    return null;
                }
            }
            finally
            {
                await session.RemoveAsync(PaytrailDefaults.SessionToken);
            }

            // A failed result, or a successful one without an order, adds the generic place-order
            // warning followed by each error that nopCommerce returned.
            if (!placeOrderResult.Success || placeOrderResult.PlacedOrder == null)
            {
                warnings.Add(await GetResourceAsync("Plugins.DormeFenPayments.Paytrail.Errors.PlaceOrder"));

                foreach (var error in placeOrderResult.Errors)
                {
                    warnings.Add(error);
                }

                return null;
            }

            var order = placeOrderResult.PlacedOrder;

            try
            {
                await _orderProcessingService.SetProcessPaymentRequestAsync(null);

                var orderNote = $"Paytrail transaction created. Stamp {transaction.Stamp}, transaction {transaction.PaytrailTransactionId}.";
                await SaveOrderNoteAsync(order, orderNote, false, false);

                // Differences below half a cent are ignored. For example, 49.90 against 49.905
                // differs by 0.005 and gets the note, while 49.90 against 49.904 does not. The
                // note is also added when only the cart fingerprint changed.
                if (cartChanged || Math.Abs(order.OrderTotal - transaction.OrderTotal) >= 0.005m)
                {
                    var changeNote = $"{GetTransactionLabel(transaction)} amount {PaytrailAmount.Format(transaction.Amount)} stayed from OrderTotal {transaction.OrderTotal} to order {order.OrderTotal}.";
                    warnings.Add(changeNote);
                    await SaveOrderNoteAsync(order, changeNote, true, false);
                }

                if (_debugMode)
                {
                    await LogDebugAsync($"{PluginLog.LogName} PaytrailPaymentManager - Order {order.Id} ({order.CustomOrderNumber}) placed for OrderGuid {transaction.OrderGuid}, stamp {transaction.Stamp}, order total {order.OrderTotal}, transaction total {transaction.OrderTotal}, cartChanged={cartChanged}, customer {customer.Id}, store {store.Id}");
                }
            }
            catch (Exception ex)
            {
                // The order already exists at this point, so failures in the note or logging steps
                // are only logged. Returning null here would hide a placed order from the caller.
                await _logger.ErrorAsync($"{PluginLog.LogName} PaytrailPaymentManager - Order {order.Id} created despite post-placement error for {GetTransactionLabel(transaction)}: {ex.Message}", ex);
            }

            return order;
        }
    }
}
