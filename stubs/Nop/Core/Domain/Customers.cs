// Stand-in for nopCommerce (not its source): customer entity, reward points and attribute names (Nop.Core.Domain.Customers).
namespace Nop.Core.Domain.Customers;

/// <summary>A customer.</summary>
public class Customer : BaseEntity
{
    public Guid CustomerGuid { get; set; }

    public string Email { get; set; }

    public string VatNumber { get; set; }

    public int? BillingAddressId { get; set; }

    public int? ShippingAddressId { get; set; }

    /// <summary>The customer's chosen language.</summary>
    public int? LanguageId { get; set; }

    /// <summary>The customer's chosen currency.</summary>
    public int? CurrencyId { get; set; }

    public bool Deleted { get; set; }
}

/// <summary>A reward points entry of a customer.</summary>
public class RewardPointsHistory : BaseEntity
{
    public int CustomerId { get; set; }

    public int StoreId { get; set; }

    public decimal UsedAmount { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}

/// <summary>Names of the generic attributes kept for a customer.</summary>
public static class NopCustomerDefaults
{
    public static string CheckoutAttributes => "CheckoutAttributes";

    public static string SelectedPaymentMethodAttribute => "SelectedPaymentMethod";

    public static string SelectedShippingOptionAttribute => "SelectedShippingOption";

    public static string SelectedPickupPointAttribute => "SelectedPickupPoint";

    public static string DiscountCouponCodeAttribute => "DiscountCouponCode";

    public static string GiftCardCouponCodesAttribute => "GiftCardCouponCodes";

    public static string UseRewardPointsDuringCheckoutAttribute => "UseRewardPointsDuringCheckout";
}
