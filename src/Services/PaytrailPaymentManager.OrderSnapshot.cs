/*
 * Builds a PaytrailCartSnapshot from a placed order and checks a minor-unit amount against
 * Paytrail's limits. The snapshot copies the order's subtotals, shipping, payment fee, discount,
 * total and tax rates, then adds one line per order item, each positive gift card use and any
 * redeemed reward points. ValidateAmountAsync returns a localized message for an amount that is
 * not allowed and null when it passes.
 */
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using MelveVo.Plugin.Payments.PaytrailPayment.Helpers;
using Nop.Core.Domain.Orders;
using System;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Services;

public partial class PaytrailPaymentManager : IPaytrailPaymentManager
{
    #region Methods

    public async Task<PaytrailCartSnapshot> PrepareSnapshotForOrderAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        // IsCart is false and the label uses the custom order number, which later appears in
        // warnings about this snapshot.
        var snapshot = new PaytrailCartSnapshot
        {
            IsCart = false,
            Label = "Order #" + order.CustomOrderNumber,
            SubTotalInclTax = order.OrderSubtotalInclTax,
            SubTotalExclTax = order.OrderSubtotalExclTax,
            SubTotalDiscountInclTax = order.OrderSubTotalDiscountInclTax,
            SubTotalDiscountExclTax = order.OrderSubTotalDiscountExclTax,
            ShippingInclTax = order.OrderShippingInclTax,
            ShippingExclTax = order.OrderShippingExclTax,
            ShippingMethod = order.ShippingMethod,
            PickupInStore = order.PickupInStore,
            PaymentFeeInclTax = order.PaymentMethodAdditionalFeeInclTax,
            PaymentFeeExclTax = order.PaymentMethodAdditionalFeeExclTax,
            OrderDiscount = order.OrderDiscount,
            OrderTotal = order.OrderTotal,
            TaxRatesMinor = PaytrailAmount.ParseTaxRates(order.TaxRates),
            LanguageId = order.CustomerLanguageId
        };

        // Each order item costs one product lookup. A missing product leaves the SKU and name null
        // but still adds the line.
        var orderItems = await _orderService.GetOrderItemsAsync(order.Id);
        foreach (var item in orderItems)
        {
            var product = await _productService.GetProductByIdAsync(item.ProductId);

            snapshot.Items.Add(new PaytrailSnapshotItem
            {
                Reference = item.Id,
                ProductId = item.ProductId,
                Sku = product?.Sku,
                Name = product != null ? await _localizationService.GetLocalizedAsync(product, entity => entity.Name, order.CustomerLanguageId) : null,
                Quantity = item.Quantity,
                UnitPriceInclTax = item.UnitPriceInclTax,
                PriceInclTax = item.PriceInclTax,
                PriceExclTax = item.PriceExclTax
            });
        }

        foreach (var giftCardUsage in await _giftCardService.GetGiftCardUsageHistoryAsync(order))
        {
            // Gift card uses with a zero or negative value are skipped.
            if (giftCardUsage.UsedValue > 0)
                snapshot.GiftCards.Add(giftCardUsage.UsedValue);
        }

        if (order.RedeemedRewardPointsEntryId != null)
        {
            var rewardPointsHistory = await _rewardPointService.GetRewardPointsHistoryEntryByIdAsync(order.RedeemedRewardPointsEntryId.Value);

            // Reward points are only recorded when the history entry exists and its used amount is
            // positive.
            if (rewardPointsHistory != null && rewardPointsHistory.UsedAmount > 0)
                snapshot.RewardPointsAmount = rewardPointsHistory.UsedAmount;
        }

        return snapshot;
    }

    protected async Task<string> ValidateAmountAsync(long amountMinor)
    {
        // Zero and negative amounts both give the "not positive" message.
        if (amountMinor <= 0)
            return await GetResourceAsync("Plugins.Payments.PaytrailPayment.AmountNotPositive");

        if (amountMinor > PaytrailDefaults.MaxAmountMinor)
            return await GetResourceAsync("Plugins.Payments.PaytrailPayment.AmountTooLarge");

        // Null means the amount is accepted; callers treat a non-null result as the error text.
        return null;
    }

    #endregion
}
