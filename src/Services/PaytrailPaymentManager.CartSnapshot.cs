/*
 * Builds an itemized invoice snapshot of a cart: its lines, subtotals, shipping, payment fee, tax
 * rates, discount, gift cards, reward points and order total. Each line's discounted unit price
 * and subtotal come from the cart service and are passed through the tax service for tax-inclusive
 * and tax-exclusive amounts. Order-level figures come from the order total calculation service. If
 * the shipping totals or the order total cannot be computed, the method throws NopException, which
 * BuildCartQuoteAsync catches so the quote goes on without a snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Http.Extensions;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Core;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Services
{
    /// <summary>
    /// Provides API calls to Paytrail API
    /// </summary>
    public partial class PaytrailPaymentManager : IPaytrailPaymentManager
    {
        #region Methods

        /// <summary>
        /// Requires a non-empty cart, a customer and a store. languageId selects the localized
        /// product names and is copied onto the snapshot.
        /// </summary>
        public async Task<PaytrailCartSnapshot> PrepareSnapshotForCartAsync(IList<ShoppingCartItem> cart, Customer customer, Store store, int languageId, string currencyCode)
        {
            if (cart == null || !cart.Any()) throw new NopException("Cart is empty");

            ArgumentNullException.ThrowIfNull(customer, "Customer is null");
            ArgumentNullException.ThrowIfNull(store, "Store is null");

            var model = new PaytrailCartSnapshot
            {
                IsCart = true,
                Label = "Order",
                LanguageId = languageId,
            };

            foreach (var item in cart)
            {
                var product = await _productService.GetProductByIdAsync(item.ProductId);

                // Lines whose product no longer exists are left out, so the item list can be
                // shorter than the cart and its sum can differ from the subtotals below.
                if (product is null) continue;

                // The true flag includes discounts in both the unit price and the line subtotal.
                // The tax service then turns each into the customer's price with or without tax,
                // and Reference keeps the cart item id.
                var unitPrice = await _shoppingCartService.GetUnitPriceAsync(item, true);

                var subTotal = await _shoppingCartService.GetSubTotalAsync(item, true);

                model.Items.Add(new PaytrailSnapshotItem
                {
                    Reference = item.Id,
                    ProductId = product.Id,
                    Sku = product.Sku,
                    Name = await _localizationService.GetLocalizedAsync(product, x => x.Name, languageId),
                    Quantity = item.Quantity,
                    UnitPriceInclTax = (await _taxService.GetProductPriceAsync(product, unitPrice.unitPrice, true, customer)).price,
                    PriceInclTax = (await _taxService.GetProductPriceAsync(product, subTotal.subTotal, true, customer)).price,
                    PriceExclTax = (await _taxService.GetProductPriceAsync(product, subTotal.subTotal, false, customer)).price
                });
            }

            // subtotal
            var (shoppingCartSubTotalDiscountInclTax,
                shoppingCartSubTotalDiscountExclTax,
                _,
                shoppingCartSubTotalInclTax,
                shoppingCartSubTotalExclTax,
                subTotalWithoutDiscountBase,
                subTotalWithDiscountBase,
                taxRates) = await _orderTotalCalculationService.GetShoppingCartSubTotalsAsync(cart);
            // The subtotals and the subtotal discounts are kept both with and without tax, so
            // either view can be shown.
            model.SubTotalInclTax = shoppingCartSubTotalInclTax;
            model.SubTotalExclTax = shoppingCartSubTotalExclTax;
            model.SubTotalDiscountInclTax = shoppingCartSubTotalDiscountInclTax;
            model.SubTotalDiscountExclTax = shoppingCartSubTotalDiscountExclTax;

            var (shoppingCartShippingInclTax, shoppingCartShippingExclTax, _, _) =
                await _orderTotalCalculationService.GetShoppingCartShippingTotalsAsync(cart);

            // A null shipping total means shipping could not be calculated, and the snapshot fails
            // instead of showing zero shipping.
            if (!shoppingCartShippingInclTax.HasValue || !shoppingCartShippingExclTax.HasValue)
                throw new NopException("Switch to single store mode to use this plugin!");

            // shipping Incl tax
            model.ShippingInclTax = shoppingCartShippingInclTax.Value;

            // shipping excl tax
            model.ShippingExclTax = shoppingCartShippingExclTax.Value;

            // shipping method
            var shippingOption = await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, store.Id);
            model.ShippingMethod = shippingOption?.Name;

            // True only when the store allows pickup in store and the customer has a saved pickup
            // point for this store.
            model.PickupInStore = _shippingSettings.AllowPickupInStore && await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, store.Id) != null;

            //payment method additional fee
            var paymentMethodSystemName = PluginLog.SystemName;
            // The fee is looked up under this plugin's system name, the same name
            // BuildCartQuoteAsync saves as the selected payment method.
            var paymentMethodAdditionalFee = await _paymentService.GetAdditionalHandlingFeeAsync(cart, paymentMethodSystemName);
            model.PaymentFeeInclTax = (await _taxService.GetPaymentMethodAdditionalFeeAsync(paymentMethodAdditionalFee, true, customer)).price;
            model.PaymentFeeExclTax = (await _taxService.GetPaymentMethodAdditionalFeeAsync(paymentMethodAdditionalFee, false, customer)).price;

            //tax
            var (_, taxRatesDict) = await _orderTotalCalculationService.GetTaxTotalAsync(cart);

            // Only rates from 0 up to but not including 100 are kept, scaled by 100 and rounded to
            // whole numbers, and duplicates are removed after rounding. For example, rates 24 and
            // 14 become 2400 and 1400, and 10.001 and 10.004 both become 1000. A null dictionary
            // gives an empty list.
            model.TaxRatesMinor = (taxRatesDict?.Keys ?? Enumerable.Empty<decimal>())
                .Where(r => r >= 0 && r < 100)
                .Select(r => (long)Math.Round(r * 100m))
                .Distinct()
                .ToList();

            var (orderTotal, orderDiscountAmount, _, orderAppliedGiftCards, _, orderRewardPoints) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);

            if (!orderTotal.HasValue)
                throw new NopException("Switch to single store mode to use this plugin!");

            model.OrderDiscount = orderDiscountAmount;

            // Only the positive usable amount of each applied gift card is kept, so cards that
            // cover nothing do not appear.
            model.GiftCards = (orderAppliedGiftCards ?? new List<AppliedGiftCard>())
                .Select(g => g.AmountCanBeUsed)
                .Where(v => v > decimal.Zero)
                .ToList();

            // RewardPointsAmount and OrderTotal come from the same total calculation as the
            // discount and gift cards, so the snapshot's order-level figures agree with one
            // another.
            model.RewardPointsAmount = orderRewardPoints;
            model.OrderTotal = orderTotal.Value;
            return model;
        }

        #endregion
    }
}
