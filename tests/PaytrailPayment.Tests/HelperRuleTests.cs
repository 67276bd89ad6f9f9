// Rules of the plugin's pure helpers: item lines, signatures, VAT and tax rates.
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using MelveVo.Plugin.Payments.PaytrailPayment.Helpers;
using Xunit;

namespace PaytrailPayment.Tests;

public class HelperRuleTests
{
    /// <summary>
    /// Sku doubles as the name, so descriptions built from the name read like "3 x BUNDLE".
    /// </summary>
    private static PaytrailSnapshotItem Line(string sku, int quantity, decimal unitInclTax, decimal inclTax, decimal exclTax) =>
        new() { Sku = sku, Name = sku, Quantity = quantity, UnitPriceInclTax = unitInclTax, PriceInclTax = inclTax, PriceExclTax = exclTax };

    /// <summary>
    /// Each line's incl/excl ratio gives its VAT: 9.999/8.064 ≈ 1.24 is 24 %, 10.00/8.77 ≈ 1.14 is
    /// 14 %, 5.555/5.05 = 1.10 is 10 %; the 1.00 fee carries no tax, and rates are in hundredths of
    /// a percent.
    /// </summary>
    private static PaytrailCartSnapshot Snapshot() => new()
    {
        Items =
        {
            Line("THIRDS", 3, 3.333m, 9.999m, 8.064m),   // 333 x 3 = 999, one cent short of the line total
            Line("BUNDLE", 3, 3.00m, 10.00m, 8.77m),      // discounted line: 3 x 3.00 is far from 10.00
            Line("BOOK", 1, 5.555m, 5.555m, 5.05m)
        },
        SubTotalInclTax = 25.554m,
        SubTotalExclTax = 21.884m,
        PaymentFeeInclTax = 1.00m,
        PaymentFeeExclTax = 1.00m,
        TaxRatesMinor = { 2400, 1400, 1000 }
    };

    [Fact]
    public void Item_lines_always_sum_to_the_amount_with_a_rounding_or_adjustment_line()
    {
        // At rate 1 the lines sum to 2655, so that target ends on the fee line; 2657 leaves a
        // 2-cent gap labelled "Rounding", while the 100-cent gap to 2755 keeps the ROUNDING code
        // but reads "Other adjustments".
        foreach (var (rate, target, lastCode, lastDescription) in new[]
                 {
                     (1m, 2655L, "FEE", "Payment method fee"),    // 999 + 1000 + 556 + 100
                     (1m, 2657L, "ROUNDING", "Rounding"),
                     (1m, 2755L, "ROUNDING", "Other adjustments"),
                     (0.5m, 1329L, "FEE", "Payment method fee")   // converted at half the rate: 501 + 500 + 278 + 50
                 })
        {
            var items = PaytrailItemBuilder.Build(Snapshot(), rate, target, out var rounding);

            Assert.Equal(target, items.Sum(i => i.TotalMinor()));
            Assert.Equal((lastCode, lastDescription), (items[^1].ProductCode, items[^1].Description));
            // The out value is the rounding line's unit price, and 0 when the last line is the
            // fee.
            Assert.Equal(lastCode == "ROUNDING" ? items[^1].UnitPrice : 0, rounding);
        }

        var lines = PaytrailItemBuilder.Build(Snapshot(), 1m, 2655, out _);
        // THIRDS keeps 3 units of 333, but BUNDLE's 3 × 3.00 cannot reach 10.00, so it is folded
        // into one unit of 1000 named with its quantity.
        Assert.Equal((333L, 3, 24.0m), (lines[0].UnitPrice, lines[0].Units, lines[0].VatPercentage));
        Assert.Equal(("3 x BUNDLE", 1000L, 1), (lines[1].Description, lines[1].UnitPrice, lines[1].Units));
        Assert.Equal(10.0m, lines[2].VatPercentage);
    }

    [Fact]
    public void Summary_line_carries_the_whole_amount_at_the_vat_of_the_dearest_line()
    {
        // DominantVatMinor picks 1400 because BUNDLE's 10.00 is the largest line total, above
        // 9.999 and 5.555.
        var line = PaytrailItemBuilder.Summary(2655, PaytrailItemBuilder.DominantVatMinor(Snapshot()), "Order 7");

        Assert.Equal(("SUMMARY", "Order 7", 2655L, 1, 14.0m), (line.ProductCode, line.Description, line.UnitPrice, line.Units, line.VatPercentage));
        // An empty cart has no line to choose from and gives 0; a blank description falls back to
        // "Order summary".
        Assert.Equal(0, PaytrailItemBuilder.DominantVatMinor(new PaytrailCartSnapshot()));
        Assert.Equal("Order summary", PaytrailItemBuilder.Summary(1, 0, " ").Description);
    }

    [Fact]
    public void Signature_is_the_hmac_of_the_sorted_lowercased_checkout_values_and_the_body()
    {
        // The mixed-case key is lowercased, and platform-name is left out of the signed text
        // because it is not a checkout-* key.
        var values = new Dictionary<string, string>
        {
            ["checkout-nonce"] = "564635208570151", ["Checkout-Account"] = "375917", ["checkout-algorithm"] = "sha256", ["platform-name"] = "ignored"
        };
        const string body = "{\"amount\":1525}";
        var canonical = Encoding.UTF8.GetBytes("checkout-account=375917\ncheckout-algorithm=sha256\ncheckout-nonce=564635208570151\n" + body);
        var key = Encoding.UTF8.GetBytes(Store.Secret);

        var sha256 = PaytrailSignature.Compute(values, body, Store.Secret);
        Assert.Equal(Convert.ToHexString(HMACSHA256.HashData(key, canonical)).ToLowerInvariant(), sha256);
        Assert.Equal(Convert.ToHexString(HMACSHA512.HashData(key, canonical)).ToLowerInvariant(), PaytrailSignature.Compute(values, body, Store.Secret, "sha512"));
        // Matches ignores hex case, a body changed by one trailing space fails, and a null
        // signature fails instead of throwing.
        Assert.True(PaytrailSignature.Matches(sha256, sha256.ToUpperInvariant()));
        Assert.False(PaytrailSignature.Matches(sha256, PaytrailSignature.Compute(values, body + " ", Store.Secret)));
        Assert.False(PaytrailSignature.Matches(sha256, null));
        Assert.False(PaytrailSignature.IsSupportedAlgorithm("md5"));
    }

    [Fact]
    public void Vat_percent_snaps_to_whole_and_known_rates_and_tax_rates_parse_to_unique_valid_values()
    {
        // 13.97 % snaps to the whole 14 % while 12.50 % is kept as 1250; a zero excluding price,
        // or an including price below it, gives 0.
        Assert.Equal(2400, PaytrailAmount.VatPercentMinor(124m, 100m));
        Assert.Equal(1400, PaytrailAmount.VatPercentMinor(113.97m, 100m));
        Assert.Equal(1250, PaytrailAmount.VatPercentMinor(112.50m, 100m));
        Assert.Equal(0, PaytrailAmount.VatPercentMinor(10m, 0m));
        Assert.Equal(0, PaytrailAmount.VatPercentMinor(90m, 100m));
        // With known rates given, 24.6 % snaps to 2400, but 26 % is near none of them and stays
        // 2600.
        Assert.Equal(2400, PaytrailAmount.VatPercentMinor(124.6m, 100m, [2400, 1400]));
        Assert.Equal(2600, PaytrailAmount.VatPercentMinor(126m, 100m, [2400, 1400]));

        // Each entry's number is kept in order; x is not a number, 150 is over 100, -5 is negative
        // and the second 24 repeats, so all four are dropped, and an unlabelled 25.5 becomes 2550.
        Assert.Equal(new long[] { 2400, 1400, 2550 }, PaytrailAmount.ParseTaxRates("24:Tax rate 1;14:Reduced;x:bad;150:too high;-5:neg;24:again;25.5"));
        Assert.Empty(PaytrailAmount.ParseTaxRates(null));
        // Converting back clamps to 0..100 %: 12345 hundredths would be 123.45 % and gives 100,
        // while -1 gives 0.
        Assert.Equal((25.5m, 100m, 0m), (PaytrailAmount.ToVatPercentage(2550), PaytrailAmount.ToVatPercentage(12345), PaytrailAmount.ToVatPercentage(-1)));
    }
}
