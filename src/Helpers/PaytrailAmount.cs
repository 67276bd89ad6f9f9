using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Helpers;

/// <summary>
/// Helpers for amounts in Paytrail API (integer euro cents).
/// </summary>
public static class PaytrailAmount
{
    /// <summary>
    /// Converts a decimal amount to minor units, rounding half away from zero.
    /// </summary>
    public static long ToMinor(decimal amount)
        => (long)Math.Round(amount * 100m, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Converts minor units back to a decimal amount.
    /// </summary>
    public static decimal FromMinor(long minor)
        => minor / 100m;

    /// <summary>
    /// Formats minor units for display, for example 1289 becomes 12.89 EUR.
    /// </summary>
    public static string Format(long minor, string currencyCode = "EUR")
    {
        var amount = FromMinor(minor).ToString("0.00", CultureInfo.InvariantCulture);
        return string.IsNullOrWhiteSpace(currencyCode)
            ? amount
            : $"{amount} {currencyCode.Trim().ToUpperInvariant()}";
    }

    /// <summary>
    /// Returns the VAT percent in hundredths based on price including and excluding VAT.
    /// A percent within 0.05 of a whole number is rounded to that whole number.
    /// </summary>
    public static long VatPercentMinor(decimal incl, decimal excl)
    {
        if (excl <= 0 || incl <= 0)
            return 0;

        var percent = Math.Round((incl / excl - 1m) * 100m, 2);
        if (Math.Abs(percent - Math.Round(percent)) <= 0.05m)
            percent = Math.Round(percent);

        if (percent < 0)
            percent = 0;

        return (long)Math.Round(percent * 100m);
    }

    /// <summary>
    /// As VatPercentMinor, but prefers the store known tax rate (hundredths) within 100.
    /// </summary>
    public static long VatPercentMinor(decimal incl, decimal excl, IList<long> knownRatesMinor)
    {
        var vat = VatPercentMinor(incl, excl);
        if (knownRatesMinor == null || knownRatesMinor.Count == 0)
            return vat;

        var closest = knownRatesMinor.OrderBy(r => Math.Abs(r - vat)).First();
        return Math.Abs(closest - vat) <= 100 ? closest : vat;
    }

    /// <summary>
    /// Converts a VAT percent in hundredths (2400) to the Paytrail vatPercentage (24.0).
    /// </summary>
    public static decimal ToVatPercentage(long vatPercentMinor)
    {
        if (vatPercentMinor < 0)
            vatPercentMinor = 0;
        if (vatPercentMinor > 10000)
            vatPercentMinor = 10000;

        return Math.Round(vatPercentMinor / 100m, 1, MidpointRounding.AwayFromZero) + 0.0m;
    }

    /// <summary>
    /// Parses store tax rates (for example "24:Tax rate 1;14:Reduced") into
    /// unique non-negative percent values in hundredths.
    /// </summary>
    public static IList<long> ParseTaxRates(string taxRates)
    {
        var list = new List<long>();
        if (string.IsNullOrWhiteSpace(taxRates))
            return list;

        foreach (var part in taxRates.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = part.Split(':');
            if (!decimal.TryParse(pair[0].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var percent))
                continue;
            if (percent < 0 || percent >= 100)
                continue;

            var rate = (long)Math.Round(percent * 100m);
            if (!list.Contains(rate))
                list.Add(rate);
        }

        return list;
    }
}

/// <summary>
/// Cart fingerprint for Paytrail checkout idempotency. If the cart changes after a Paytrail
/// payment was created, the old order must not be confirmed.
/// Must include everything that affects the cart total: products, attributes, note,
/// shipping option, pickup option, address, coupons, attribute selections and reward points.
/// Must never accidentally match two different carts.
/// </summary>
public static class PaytrailCartFingerprint
{
    /// <summary>
    /// A product or rental row in the cart.
    /// </summary>
    public sealed class Item
    {
        public Item(
            int productId,
            string attributesXml,
            int quantity,
            decimal customerEnteredPrice,
            DateTime? rentalStart,
            DateTime? rentalEnd)
        {
            ProductId = productId;
            AttributesXml = attributesXml;
            Quantity = quantity;
            CustomerEnteredPrice = customerEnteredPrice;
            RentalStart = rentalStart;
            RentalEnd = rentalEnd;
        }

        public int ProductId { get; }

        public string AttributesXml { get; }

        public int Quantity { get; }

        public decimal CustomerEnteredPrice { get; }

        public DateTime? RentalStart { get; }

        public DateTime? RentalEnd { get; }
    }

    /// <summary>
    /// Order independent fingerprint: sort key is ProductId, AttributesXml, Quantity,
    /// CustomerEnteredPrice, RentalStart, RentalEnd using ordinal comparison.
    /// Rows are hashed by ProductId, AttributesXml, Quantity, CustomerEnteredPrice,
    /// RentalStart and RentalEnd. Catalog attribute selections are already in AttributesXml.
    /// Hash is SHA256 over a canonical string, first 16 hex chars uppercase.
    /// Separator between rows is LF, fields are joined with |.
    /// </summary>
    public static string Compute(
        IEnumerable<Item> items,
        string checkoutAttributesXml,
        string shippingKey,
        string pickupKey,
        int? billingAddressId,
        int? shippingAddressId,
        string couponCodes,
        bool useRewardPoints,
        decimal orderTotal,
        string currencyCode)
    {
        var culture = CultureInfo.InvariantCulture;

        // Items, ordered by ProductId, AttributesXml, Quantity, CustomerEnteredPrice,
        // RentalStart, RentalEnd with ordinal comparison.
        var rows = (items ?? Enumerable.Empty<Item>())
            .Where(i => i != null)
            .OrderBy(i => i.ProductId)
            .ThenBy(i => i.AttributesXml ?? "", StringComparer.Ordinal)
            .ThenBy(i => i.Quantity)
            .ThenBy(i => i.CustomerEnteredPrice)
            .ThenBy(i => i.RentalStart ?? DateTime.MinValue)
            .ThenBy(i => i.RentalEnd ?? DateTime.MinValue)
            .Select(i => string.Join("|", i.ProductId.ToString(culture),
                i.AttributesXml ?? "",
                i.Quantity.ToString(culture),
                i.CustomerEnteredPrice.ToString("0.0000", culture),
                i.RentalStart?.ToString("O", culture) ?? "",
                i.RentalEnd?.ToString("O", culture) ?? ""));

        var builder = new StringBuilder();
        builder.Append(string.Join("\n", rows));
        builder.Append('\n').Append(checkoutAttributesXml ?? "");
        builder.Append('\n').Append(shippingKey ?? "");
        builder.Append('\n').Append(pickupKey ?? "");
        builder.Append('\n').Append(billingAddressId?.ToString(culture) ?? "");
        builder.Append('\n').Append(shippingAddressId?.ToString(culture) ?? "");
        builder.Append('\n').Append(couponCodes ?? "");
        builder.Append('\n').Append(useRewardPoints ? "1" : "0");
        builder.Append('\n').Append(orderTotal.ToString("0.0000", culture));
        builder.Append('\n').Append((currencyCode ?? "").Trim().ToUpperInvariant());

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()));
        return Convert.ToHexString(hash, 0, 8).ToUpperInvariant();
    }
}
