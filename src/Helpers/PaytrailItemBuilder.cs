using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain.Api;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Helpers;

/// <summary>
/// Decomposes the nopCommerce order total into Paytrail order lines.
/// It is a pure function (no IO) so it is fully unit-testable.
/// </summary>
public static class PaytrailItemBuilder
{
    /// <summary>Description used for the rounding line that absorbs tax-rate rounding.</summary>
    public const string RoundingDescription = "Rounding";

    /// <summary>Description used for the line that absorbs any residual order-total difference.</summary>
    public const string AdjustmentDescription = "Other adjustments";

    private static string Id(long id) => id.ToString(CultureInfo.InvariantCulture);

    private static string? Trunc(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        value = value.Trim();
        return value.Length <= max ? value : value.Substring(0, max).TrimEnd();
    }

    private static PaytrailItem Item(string? code, string? description, long unitPrice, int units, long vatPercentMinor)
        => new()
        {
            ProductCode = Trunc(code, PaytrailDefaults.ProductCodeMaxLength) ?? "",
            Description = Trunc(description, PaytrailDefaults.ItemDescriptionMaxLength),
            UnitPrice = unitPrice,
            Units = units < 1 ? 1 : units,
            VatPercentage = PaytrailAmount.ToVatPercentage(vatPercentMinor)
        };

    /// <summary>
    /// Builds the API item list from the snapshot.
    /// </summary>
    /// <param name="snapshot">Cart snapshot (display currency).</param>
    /// <param name="rate">Conversion from display currency to EUR. A rate of 1 means the
    /// display currency is already EUR.</param>
    /// <param name="targetTotalMinor">The order total in minor units. The difference is
    /// absorbed into a single rounding line, so the sum of item totals always equals it exactly.</param>
    public static List<PaytrailItem> Build(PaytrailCartSnapshot snapshot, decimal rate, long targetTotalMinor, out long roundingMinor)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (rate <= 0)
            rate = 1m;

        var items = new List<PaytrailItem>();
        var taxRates = snapshot.TaxRatesMinor ?? new List<long>();
        var context = new RoundingContext(rate, taxRates);

        // totals of the listed products in the display currency
        var dispProductsIncl = 0m;
        var dispProductsExcl = 0m;

        foreach (var cartItem in snapshot.Items ?? new List<PaytrailSnapshotItem>())
        {
            if (cartItem == null)
                continue;

            var quantity = cartItem.Quantity < 1 ? 1 : cartItem.Quantity;
            var code = string.IsNullOrWhiteSpace(cartItem.Sku) ? "PR-" + Id(cartItem.ProductId) : cartItem.Sku;
            var name = string.IsNullOrWhiteSpace(cartItem.Name) ? "Product #" + Id(cartItem.ProductId) : cartItem.Name.Trim();

            var unitMinor = MinorFromDisplay(cartItem.UnitPriceInclTax, context);
            var totalMinor = MinorFromDisplay(cartItem.PriceInclTax, context);
            var vatMinor = VatMinorFromDisplay(cartItem.PriceInclTax, cartItem.PriceExclTax, context);

            // keep each line's unit x units == its line total exactly
            if (Math.Abs(unitMinor * quantity - totalMinor) > quantity)
            {
                items.Add(Item(code, quantity + " x " + name, totalMinor, 1, vatMinor));
            }
            else
            {
                items.Add(Item(code, name, unitMinor, quantity, vatMinor));
            }

            dispProductsIncl += cartItem.PriceInclTax;
            dispProductsExcl += cartItem.PriceExclTax;
        }

        // safety net for anything the per-item breakdown did not cover (display currency)
        var dispGap = snapshot.SubTotalInclTax - dispProductsIncl;
        if (dispGap > 0.005m)
        {
            var dispGapExcl = Math.Max(0m, snapshot.SubTotalExclTax - dispProductsExcl);
            items.Add(Item("OTHER", "Other order lines", MinorFromDisplay(dispGap, context), 1, VatMinorFromDisplay(dispGap, dispGapExcl, context)));
        }

        if (snapshot.SubTotalDiscountInclTax > 0)
        {
            items.Add(Item("DISCOUNT", "Order subtotal discount", -MinorFromDisplay(snapshot.SubTotalDiscountInclTax, context), 1,
                VatMinorFromDisplay(snapshot.SubTotalDiscountInclTax, snapshot.SubTotalDiscountExclTax, context)));
        }

        if (snapshot.ShippingInclTax > 0)
        {
            items.Add(Item("SHIPPING", string.IsNullOrWhiteSpace(snapshot.ShippingMethod) ? "Shipping" : snapshot.ShippingMethod,
                Math.Max(0, MinorFromDisplay(snapshot.ShippingInclTax, context)), 1, VatMinorFromDisplay(snapshot.ShippingInclTax, snapshot.ShippingExclTax, context)));
        }

        if (snapshot.PaymentFeeInclTax > 0)
        {
            items.Add(Item("FEE", "Payment method fee", MinorFromDisplay(snapshot.PaymentFeeInclTax, context), 1,
                VatMinorFromDisplay(snapshot.PaymentFeeInclTax, snapshot.PaymentFeeExclTax, context)));
        }

        if (snapshot.OrderDiscount > 0)
        {
            items.Add(Item("ORDERDISCOUNT", "Order total discount", -MinorFromDisplay(snapshot.OrderDiscount, context), 1, 0));
        }

        foreach (var giftCard in snapshot.GiftCards ?? new List<decimal>())
        {
            if (giftCard > 0)
                items.Add(Item("GIFTCARD", "Gift card", -MinorFromDisplay(giftCard, context), 1, 0));
        }

        if (snapshot.RewardPointsAmount > 0)
        {
            items.Add(Item("REWARDPOINTS", "Reward points", -MinorFromDisplay(snapshot.RewardPointsAmount, context), 1, 0));
        }

        // absorb the difference between the target order total and the converted item total
        roundingMinor = targetTotalMinor - items.Sum(i => i.TotalMinor());

        if (roundingMinor != 0)
        {
            var unitCount = items.Sum(i => (long)i.Units);
            items.Add(Item(
                "ROUNDING",
                Math.Abs(roundingMinor) <= Math.Max(unitCount, 1L) ? RoundingDescription : AdjustmentDescription,
                roundingMinor,
                1,
                0));
        }

        return items;
    }

    /// <summary>
    /// A single "summary" line carrying the given amount and VAT rate.
    /// </summary>
    public static PaytrailItem Summary(long amountMinor, long vatPercentMinor, string? description)
        => Item("SUMMARY", string.IsNullOrWhiteSpace(description) ? "Order summary" : description, amountMinor, 1, vatPercentMinor);

    /// <summary>
    /// The VAT rate of the product line with the highest price, in minor units.
    /// </summary>
    public static long DominantVatMinor(PaytrailCartSnapshot snapshot)
    {
        var dominant = (snapshot?.Items ?? new List<PaytrailSnapshotItem>())
            .Where(i => i != null)
            .OrderByDescending(i => i.PriceInclTax)
            .FirstOrDefault();

        return dominant == null
            ? 0
            : PaytrailAmount.VatPercentMinor(dominant.PriceInclTax, dominant.PriceExclTax, snapshot!.TaxRatesMinor);
    }

    /// <summary>Whether any line has a negative unit price.</summary>
    public static bool HasNegative(IEnumerable<PaytrailItem>? items)
    {
        return (items ?? Enumerable.Empty<PaytrailItem>()).Any(i => i != null && i.UnitPrice < 0);
    }

    private static long MinorFromDisplay(decimal value, RoundingContext context) => PaytrailAmount.ToMinor(value * context.Rate);

    private static long VatMinorFromDisplay(decimal incl, decimal excl, RoundingContext context)
        => PaytrailAmount.VatPercentMinor(incl, excl, context.TaxRates);

    private readonly struct RoundingContext
    {
        public RoundingContext(decimal rate, IList<long> taxRates)
        {
            Rate = rate;
            TaxRates = taxRates;
        }

        public decimal Rate { get; }
        public IList<long> TaxRates { get; }
    }
}
