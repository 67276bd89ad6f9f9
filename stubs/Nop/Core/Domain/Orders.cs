// Stand-in for nopCommerce (not its source): order and shopping cart entities, enums and settings (Nop.Core.Domain.Orders).
using System.Collections;
using System.Xml.Linq;
using Nop.Core.Configuration;
using Nop.Core.Domain.Payments;

namespace Nop.Core.Domain.Orders;

/// <summary>Order state.</summary>
public enum OrderStatus
{
    Pending = 10,
    Processing = 20,
    Complete = 30,
    Cancelled = 40
}

/// <summary>Kind of cart a line belongs to.</summary>
public enum ShoppingCartType
{
    /// <summary>
    /// Only the cart value exists in this stub; nopCommerce's ShoppingCartType also defines
    /// Wishlist = 2.
    /// </summary>
    ShoppingCart = 1
}

/// <summary>A placed order.</summary>
public class Order : BaseEntity
{
    public Guid OrderGuid { get; set; }

    public string CustomOrderNumber { get; set; }

    public int StoreId { get; set; }

    public int CustomerId { get; set; }

    public int BillingAddressId { get; set; }

    public int? ShippingAddressId { get; set; }

    public bool PickupInStore { get; set; }

    public int OrderStatusId { get; set; }

    public int PaymentStatusId { get; set; }

    public string ShippingMethod { get; set; }

    public string PaymentMethodSystemName { get; set; }

    public string CustomerCurrencyCode { get; set; }

    public decimal CurrencyRate { get; set; }

    public int CustomerLanguageId { get; set; }

    public decimal OrderSubtotalInclTax { get; set; }

    public decimal OrderSubtotalExclTax { get; set; }

    public decimal OrderSubTotalDiscountInclTax { get; set; }

    public decimal OrderSubTotalDiscountExclTax { get; set; }

    public decimal OrderShippingInclTax { get; set; }

    public decimal OrderShippingExclTax { get; set; }

    public decimal PaymentMethodAdditionalFeeInclTax { get; set; }

    public decimal PaymentMethodAdditionalFeeExclTax { get; set; }

    /// <summary>Tax rates and amounts as "rate:amount;rate:amount;".</summary>
    public string TaxRates { get; set; }

    public decimal OrderTax { get; set; }

    public decimal OrderDiscount { get; set; }

    public decimal OrderTotal { get; set; }

    public decimal RefundedAmount { get; set; }

    public int? RedeemedRewardPointsEntryId { get; set; }

    public string AuthorizationTransactionId { get; set; }

    public string AuthorizationTransactionCode { get; set; }

    public string AuthorizationTransactionResult { get; set; }

    public string CaptureTransactionId { get; set; }

    public string CaptureTransactionResult { get; set; }

    public string CustomValuesXml { get; set; }

    public DateTime? PaidDateUtc { get; set; }

    public bool Deleted { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public OrderStatus OrderStatus
    {
        get => (OrderStatus)OrderStatusId;
        set => OrderStatusId = (int)value;
    }

    public PaymentStatus PaymentStatus
    {
        get => (PaymentStatus)PaymentStatusId;
        set => PaymentStatusId = (int)value;
    }
}

/// <summary>A line of an order.</summary>
public class OrderItem : BaseEntity
{
    public Guid OrderItemGuid { get; set; }

    public int OrderId { get; set; }

    public int ProductId { get; set; }

    public int Quantity { get; set; }

    public decimal UnitPriceInclTax { get; set; }

    public decimal UnitPriceExclTax { get; set; }

    public decimal PriceInclTax { get; set; }

    public decimal PriceExclTax { get; set; }
}

/// <summary>A note on an order.</summary>
public class OrderNote : BaseEntity
{
    public int OrderId { get; set; }

    public string Note { get; set; }

    public bool DisplayToCustomer { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}

/// <summary>A line in a customer's cart.</summary>
public class ShoppingCartItem : BaseEntity
{
    public int StoreId { get; set; }

    public int CustomerId { get; set; }

    public int ProductId { get; set; }

    public int ShoppingCartTypeId { get; set; }

    public string AttributesXml { get; set; }

    public decimal CustomerEnteredPrice { get; set; }

    public int Quantity { get; set; }

    public DateTime? RentalStartDateUtc { get; set; }

    public DateTime? RentalEndDateUtc { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    public ShoppingCartType ShoppingCartType
    {
        get => (ShoppingCartType)ShoppingCartTypeId;
        set => ShoppingCartTypeId = (int)value;
    }
}

/// <summary>A gift card amount applied to a cart.</summary>
public class AppliedGiftCard
{
    public decimal AmountCanBeUsed { get; set; }
}

/// <summary>Use of a gift card on an order.</summary>
public class GiftCardUsageHistory : BaseEntity
{
    public int GiftCardId { get; set; }

    public int UsedWithOrderId { get; set; }

    public decimal UsedValue { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}

/// <summary>Order settings.</summary>
public class OrderSettings : ISettings
{
    public decimal MinOrderSubtotalAmount { get; set; }

    public decimal MinOrderTotalAmount { get; set; }

    public bool TermsOfServiceOnOrderConfirmPage { get; set; }

    /// <summary>Whether prices are rounded (to the currency's two decimals) while totals are calculated.</summary>
    public bool RoundPricesDuringCalculation { get; set; } = true;
}

/// <summary>Shopping cart settings.</summary>
public class ShoppingCartSettings : ISettings
{
}

/// <summary>Name/value pairs kept with an order (CustomValuesXml).</summary>
public class CustomValues : IEnumerable<CustomValueItem>
{
    private readonly List<CustomValueItem> _items = new();

    /// <summary>The value stored under the name; null when missing. Setting null removes it.</summary>
    public object this[string name]
    {
        get => _items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;
        set
        {
            var item = _items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
            if (value == null)
            {
                if (item != null)
                    _items.Remove(item);
                return;
            }

            if (item == null)
                _items.Add(new CustomValueItem { Name = name, Value = value });
            else
                item.Value = value;
        }
    }

    /// <summary>Adds the pairs stored in the XML (replacing names already held).</summary>
    public void FillByXml(string customValuesXml, bool displayToCustomerOnly = false)
    {
        if (string.IsNullOrWhiteSpace(customValuesXml))
            return;

        var root = XElement.Parse(customValuesXml);
        foreach (var element in root.Elements("item"))
        {
            var name = element.Element("key")?.Value;
            if (string.IsNullOrEmpty(name))
                continue;

            this[name] = element.Element("value")?.Value;
        }
    }

    /// <summary>The pairs as XML; null when there are none.</summary>
    public string SerializeToXml()
    {
        if (_items.Count == 0)
            return null;

        var root = new XElement("dictionary",
            _items.Select(i => new XElement("item",
                new XElement("key", i.Name),
                new XElement("value", Convert.ToString(i.Value, System.Globalization.CultureInfo.InvariantCulture)))));
        return root.ToString(SaveOptions.DisableFormatting);
    }

    public IEnumerator<CustomValueItem> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>One name/value pair of <see cref="CustomValues"/>.</summary>
public class CustomValueItem
{
    public string Name { get; set; }

    public object Value { get; set; }
}
