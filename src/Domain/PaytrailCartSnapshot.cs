namespace MelveVo.Plugin.Payments.PaytrailPayment.Domain;

/// <summary>
/// Priced copy of a cart in display format
/// </summary>
public class PaytrailCartSnapshot
{
    /// <summary>True for a shopping cart</summary>
    public bool IsCart { get; set; }

    /// <summary>Label</summary>
    public string Label { get; set; }

    /// <summary>Cart subtotal including tax</summary>
    public decimal SubTotalInclTax { get; set; }

    /// <summary>Cart subtotal excluding tax</summary>
    public decimal SubTotalExclTax { get; set; }

    /// <summary>Subtotal discount including tax</summary>
    public decimal SubTotalDiscountInclTax { get; set; }

    /// <summary>Subtotal discount excluding tax</summary>
    public decimal SubTotalDiscountExclTax { get; set; }

    /// <summary>Shipping including tax</summary>
    public decimal ShippingInclTax { get; set; }

    /// <summary>Shipping excluding tax</summary>
    public decimal ShippingExclTax { get; set; }

    /// <summary>Shipping method name</summary>
    public string ShippingMethod { get; set; }

    /// <summary>True, if shipping is pick up in store</summary>
    public bool PickupInStore { get; set; }

    /// <summary>Payment fee including tax</summary>
    public decimal PaymentFeeInclTax { get; set; }

    /// <summary>Payment fee excluding tax</summary>
    public decimal PaymentFeeExclTax { get; set; }

    /// <summary>Order level discount</summary>
    public decimal OrderDiscount { get; set; }

    /// <summary>Reward points redeemed in this cart, as an amount</summary>
    public decimal RewardPointsAmount { get; set; }

    /// <summary>Total shown to the customer</summary>
    public decimal OrderTotal { get; set; }

    /// <summary>Tax percentages in minor units</summary>
    public IList<long> TaxRatesMinor { get; set; } = new List<long>();

    /// <summary>Gift card amounts applied in this cart</summary>
    public List<decimal> GiftCards { get; set; } = new();

    /// <summary>Cart lines</summary>
    public List<PaytrailSnapshotItem> Items { get; set; } = new();

    /// <summary>Language the snapshot was priced in</summary>
    public int LanguageId { get; set; }
}

/// <summary>One cart line in display format</summary>
public class PaytrailSnapshotItem
{
    /// <summary>Paytrail item reference</summary>
    public int Reference { get; set; }

    /// <summary>Nop product id</summary>
    public int ProductId { get; set; }

    public string Sku { get; set; }

    public string Name { get; set; }

    public int Quantity { get; set; }

    /// <summary>Unit price including tax</summary>
    public decimal UnitPriceInclTax { get; set; }

    /// <summary>Line price including tax</summary>
    public decimal PriceInclTax { get; set; }

    /// <summary>Line price excluding tax</summary>
    public decimal PriceExclTax { get; set; }
}
