// Stand-in for nopCommerce (not its source): order total calculation (Nop.Services.Orders) from the cart lines, product tax rates, shipping choice and payment fee.
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Discounts;
using Nop.Services.Payments;
using Nop.Services.Tax;

namespace Nop.Services.Orders;

/// <summary>Totals of a cart. Amounts are in the primary store currency; the store has no discounts, gift cards or reward points to apply.</summary>
public interface IOrderTotalCalculationService
{
    /// <summary>Cart subtotal with and without tax, and tax amount per tax rate.</summary>
    Task<(decimal discountAmountInclTax, decimal discountAmountExclTax, List<Discount> appliedDiscounts,
        decimal subTotalWithoutDiscountInclTax, decimal subTotalWithoutDiscountExclTax,
        decimal subTotalWithDiscountInclTax, decimal subTotalWithDiscountExclTax,
        SortedDictionary<decimal, decimal> taxRates)> GetShoppingCartSubTotalsAsync(IList<ShoppingCartItem> cart);

    /// <summary>Shipping with and without tax; null when the cart is shipped but no shipping option is chosen.</summary>
    Task<(decimal? shippingTotalInclTax, decimal? shippingTotalExclTax, decimal taxRate, List<Discount> appliedDiscounts)> GetShoppingCartShippingTotalsAsync(IList<ShoppingCartItem> cart);

    /// <summary>Total tax and tax amount per tax rate.</summary>
    Task<(decimal taxTotal, SortedDictionary<decimal, decimal> taxRates)> GetTaxTotalAsync(IList<ShoppingCartItem> cart);

    /// <summary>Cart total with tax, shipping and (when asked) the fee of the customer's selected payment method; null when shipping is not known yet.</summary>
    Task<(decimal? shoppingCartTotal, decimal discountAmount, List<Discount> appliedDiscounts, List<AppliedGiftCard> appliedGiftCards,
        int redeemedRewardPoints, decimal redeemedRewardPointsAmount)> GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart,
        bool usePaymentMethodAdditionalFee = true);

    /// <summary>A payment fee: the fixed amount, or with <paramref name="usePercentage"/> that percent of the cart subtotal (with tax).</summary>
    Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage);
}

/// <summary><see cref="IOrderTotalCalculationService"/> (register per request: it reads <see cref="OrderSettings"/> and <see cref="ShippingSettings"/>).</summary>
public class OrderTotalCalculationService : IOrderTotalCalculationService
{
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IProductService _productService;
    private readonly ITaxService _taxService;
    private readonly IPaymentService _paymentService;
    private readonly ICustomerService _customerService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly OrderSettings _orderSettings;
    private readonly ShippingSettings _shippingSettings;

    public OrderTotalCalculationService(IShoppingCartService shoppingCartService,
        IProductService productService,
        ITaxService taxService,
        IPaymentService paymentService,
        ICustomerService customerService,
        IGenericAttributeService genericAttributeService,
        OrderSettings orderSettings,
        ShippingSettings shippingSettings)
    {
        _shoppingCartService = shoppingCartService;
        _productService = productService;
        _taxService = taxService;
        _paymentService = paymentService;
        _customerService = customerService;
        _genericAttributeService = genericAttributeService;
        _orderSettings = orderSettings;
        _shippingSettings = shippingSettings;
    }

    public async Task<(decimal discountAmountInclTax, decimal discountAmountExclTax, List<Discount> appliedDiscounts,
        decimal subTotalWithoutDiscountInclTax, decimal subTotalWithoutDiscountExclTax,
        decimal subTotalWithDiscountInclTax, decimal subTotalWithDiscountExclTax,
        SortedDictionary<decimal, decimal> taxRates)> GetShoppingCartSubTotalsAsync(IList<ShoppingCartItem> cart)
    {
        var taxRates = new SortedDictionary<decimal, decimal>();
        var inclTax = decimal.Zero;
        var exclTax = decimal.Zero;

        if (cart == null || cart.Count == 0)
            return (decimal.Zero, decimal.Zero, new List<Discount>(), decimal.Zero, decimal.Zero, decimal.Zero, decimal.Zero, taxRates);

        var customer = await GetCustomerAsync(cart);
        foreach (var item in cart)
        {
            var product = await _productService.GetProductByIdAsync(item.ProductId);
            if (product == null)
                continue;

            var (subTotal, _, _) = await _shoppingCartService.GetSubTotalAsync(item, true);
            var (lineExclTax, _) = await _taxService.GetProductPriceAsync(product, subTotal, false, customer);
            var (lineInclTax, taxRate) = await _taxService.GetProductPriceAsync(product, subTotal, true, customer);

            exclTax += lineExclTax;
            inclTax += lineInclTax;
            AddTax(taxRates, taxRate, lineInclTax - lineExclTax);
        }

        inclTax = Round(inclTax);
        exclTax = Round(exclTax);

        // Discounts are never applied in this stub, so the discount amounts are zero and the
        // subtotals with and without discount are the same; nopCommerce applies order subtotal
        // discounts at this point.
        return (decimal.Zero, decimal.Zero, new List<Discount>(), inclTax, exclTax, inclTax, exclTax, taxRates);
    }

    public async Task<(decimal? shippingTotalInclTax, decimal? shippingTotalExclTax, decimal taxRate, List<Discount> appliedDiscounts)> GetShoppingCartShippingTotalsAsync(IList<ShoppingCartItem> cart)
    {
        if (cart == null || cart.Count == 0 || !await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart))
            return (decimal.Zero, decimal.Zero, decimal.Zero, new List<Discount>());

        var customer = await GetCustomerAsync(cart);
        var storeId = cart[0].StoreId;

        decimal? rate = null;
        if (customer != null)
        {
            var pickupPoint = _shippingSettings.AllowPickupInStore
                ? await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, storeId)
                : null;
            if (pickupPoint != null)
                rate = pickupPoint.PickupFee;
            else
                rate = (await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, storeId))?.Rate;
        }

        if (!rate.HasValue)
            return (null, null, decimal.Zero, new List<Discount>());

        // the store has no tax class for shipping: the rate is the same with and without tax
        var shipping = Round(Math.Max(rate.Value, decimal.Zero));
        // The tax rate is always zero and no shipping discounts apply in this stub; nopCommerce
        // works out shipping tax through the tax service and can apply shipping discounts.
        return (shipping, shipping, decimal.Zero, new List<Discount>());
    }

    public async Task<(decimal taxTotal, SortedDictionary<decimal, decimal> taxRates)> GetTaxTotalAsync(IList<ShoppingCartItem> cart)
    {
        // shipping and payment fees carry no tax here, so the tax is that of the products
        var (_, _, _, _, _, _, _, taxRates) = await GetShoppingCartSubTotalsAsync(cart);
        return (Round(taxRates.Values.Sum()), taxRates);
    }

    public async Task<(decimal? shoppingCartTotal, decimal discountAmount, List<Discount> appliedDiscounts, List<AppliedGiftCard> appliedGiftCards,
        int redeemedRewardPoints, decimal redeemedRewardPointsAmount)> GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart,
        bool usePaymentMethodAdditionalFee = true)
    {
        if (cart == null || cart.Count == 0)
            return (decimal.Zero, decimal.Zero, new List<Discount>(), new List<AppliedGiftCard>(), 0, decimal.Zero);

        var (_, _, _, _, _, subTotalInclTax, _, _) = await GetShoppingCartSubTotalsAsync(cart);
        var (shippingInclTax, _, _, _) = await GetShoppingCartShippingTotalsAsync(cart);
        if (!shippingInclTax.HasValue)
            return (null, decimal.Zero, new List<Discount>(), new List<AppliedGiftCard>(), 0, decimal.Zero);

        var fee = decimal.Zero;
        var customer = await GetCustomerAsync(cart);
        if (usePaymentMethodAdditionalFee && customer != null)
        {
            var paymentMethodSystemName = await _genericAttributeService.GetAttributeAsync<string>(customer,
                NopCustomerDefaults.SelectedPaymentMethodAttribute, cart[0].StoreId);
            if (!string.IsNullOrWhiteSpace(paymentMethodSystemName))
            {
                var feeAmount = await _paymentService.GetAdditionalHandlingFeeAsync(cart, paymentMethodSystemName);
                fee = (await _taxService.GetPaymentMethodAdditionalFeeAsync(feeAmount, true, customer)).price;
            }
        }

        var total = Round(Math.Max(subTotalInclTax + shippingInclTax.Value + fee, decimal.Zero));
        // This stub never redeems gift cards or reward points and applies no order total
        // discounts, so those values are always empty or zero; in nopCommerce, gift cards and
        // reward points lower the total.
        return (total, decimal.Zero, new List<Discount>(), new List<AppliedGiftCard>(), 0, decimal.Zero);
    }

    public async Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage)
    {
        if (fee <= decimal.Zero)
            return decimal.Zero;

        if (!usePercentage)
            return Round(fee);

        var (_, _, _, _, _, subTotalWithDiscountInclTax, _, _) = await GetShoppingCartSubTotalsAsync(cart);
        return Round(subTotalWithDiscountInclTax * fee / 100m);
    }

    private async Task<Customer> GetCustomerAsync(IList<ShoppingCartItem> cart)
    {
        return await _customerService.GetCustomerByIdAsync(cart[0].CustomerId);
    }

    private static void AddTax(SortedDictionary<decimal, decimal> taxRates, decimal taxRate, decimal taxAmount)
    {
        if (taxRate <= decimal.Zero || taxAmount <= decimal.Zero)
            return;

        taxRates[taxRate] = taxRates.TryGetValue(taxRate, out var sum) ? sum + taxAmount : taxAmount;
    }

    private decimal Round(decimal value)
    {
        return _orderSettings.RoundPricesDuringCalculation ? Math.Round(value, 2, MidpointRounding.AwayFromZero) : value;
    }
}
