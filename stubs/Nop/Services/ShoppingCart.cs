// Stand-in for nopCommerce (not its source): shopping cart service (Nop.Services.Orders), in memory.
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Discounts;

namespace Nop.Services.Orders;

/// <summary>Customers' carts.</summary>
public interface IShoppingCartService
{
    /// <summary>The customer's cart lines, of the type and store when given, oldest first.</summary>
    Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0, int? productId = null);

    /// <summary>Problems of the cart as a whole.</summary>
    Task<IList<string>> GetShoppingCartWarningsAsync(IList<ShoppingCartItem> shoppingCart, string checkoutAttributesXml, bool validateCheckoutAttributes);

    /// <summary>Problems of one cart line (product missing, deleted or unpublished, bad quantity).</summary>
    Task<IList<string>> GetShoppingCartItemWarningsAsync(Customer customer, ShoppingCartType shoppingCartType, Product product, int storeId,
        string attributesXml, decimal customerEnteredPrice, DateTime? rentalStartDate = null, DateTime? rentalEndDate = null,
        int quantity = 1, bool addRequiredProducts = true, int shoppingCartItemId = 0,
        bool getStandardWarnings = true, bool getAttributesWarnings = true, bool getGiftCardWarnings = true,
        bool getRequiredProductWarnings = true, bool getRentalWarnings = true);

    /// <summary>The line's unit price without tax (primary store currency).</summary>
    Task<(decimal unitPrice, decimal discountAmount, List<Discount> appliedDiscounts)> GetUnitPriceAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts);

    /// <summary>The line's price (unit price × quantity) without tax (primary store currency).</summary>
    Task<(decimal subTotal, decimal discountAmount, List<Discount> appliedDiscounts)> GetSubTotalAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts);

    /// <summary>True when a product of the cart is shipped.</summary>
    Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart);

    /// <summary>Adds the product (or more of it) to the customer's cart; the warnings when it cannot.</summary>
    Task<IList<string>> AddToCartAsync(Customer customer, Product product, ShoppingCartType shoppingCartType, int storeId, int quantity = 1);

    Task DeleteShoppingCartItemAsync(ShoppingCartItem shoppingCartItem);
}

/// <summary><see cref="IShoppingCartService"/> over the cart repository (register per request: it reads <see cref="OrderSettings"/>).</summary>
public class ShoppingCartService : IShoppingCartService
{
    private readonly IRepository<ShoppingCartItem> _cartRepository;
    private readonly IProductService _productService;
    private readonly OrderSettings _orderSettings;

    public ShoppingCartService(IRepository<ShoppingCartItem> cartRepository, IProductService productService, OrderSettings orderSettings)
    {
        _cartRepository = cartRepository;
        _productService = productService;
        _orderSettings = orderSettings;
    }

    public Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0, int? productId = null)
    {
        ArgumentNullException.ThrowIfNull(customer);

        IList<ShoppingCartItem> cart = _cartRepository.Table
            .Where(i => i.CustomerId == customer.Id
                        && (!shoppingCartType.HasValue || i.ShoppingCartTypeId == (int)shoppingCartType.Value)
                        && (storeId <= 0 || i.StoreId == storeId)
                        && (!productId.HasValue || i.ProductId == productId.Value))
            .OrderBy(i => i.Id)
            .ToList();

        return Task.FromResult(cart);
    }

    /// <summary>
    /// Only a mix of customers or of stores among the lines gives a warning in this stub;
    /// checkoutAttributesXml and validateCheckoutAttributes are ignored, unlike nopCommerce, which
    /// also validates the checkout attributes when asked.
    /// </summary>
    public Task<IList<string>> GetShoppingCartWarningsAsync(IList<ShoppingCartItem> shoppingCart, string checkoutAttributesXml, bool validateCheckoutAttributes)
    {
        IList<string> warnings = new List<string>();
        if (shoppingCart == null || shoppingCart.Count == 0)
            return Task.FromResult(warnings);

        if (shoppingCart.Select(i => i.CustomerId).Distinct().Count() > 1)
            warnings.Add("The cart holds items of different customers.");

        if (shoppingCart.Select(i => i.StoreId).Distinct().Count() > 1)
            warnings.Add("The cart holds items of different stores.");

        // the store defines no checkout attributes, so there is nothing more to validate
        return Task.FromResult(warnings);
    }

    /// <summary>
    /// Only the standard checks run in this stub: a missing, deleted or unpublished product, or a
    /// quantity that is not positive. The attribute, gift card, required product and rental flags
    /// and their arguments are ignored, and stock and order quantity limits are not checked, unlike
    /// nopCommerce.
    /// </summary>
    public Task<IList<string>> GetShoppingCartItemWarningsAsync(Customer customer, ShoppingCartType shoppingCartType, Product product, int storeId,
        string attributesXml, decimal customerEnteredPrice, DateTime? rentalStartDate = null, DateTime? rentalEndDate = null,
        int quantity = 1, bool addRequiredProducts = true, int shoppingCartItemId = 0,
        bool getStandardWarnings = true, bool getAttributesWarnings = true, bool getGiftCardWarnings = true,
        bool getRequiredProductWarnings = true, bool getRentalWarnings = true)
    {
        IList<string> warnings = new List<string>();
        if (!getStandardWarnings)
            return Task.FromResult(warnings);

        if (product == null)
        {
            warnings.Add("The product is not found.");
            return Task.FromResult(warnings);
        }

        if (product.Deleted)
            warnings.Add($"Product '{product.Name}' is deleted.");
        else if (!product.Published)
            warnings.Add($"Product '{product.Name}' is not published.");

        if (quantity <= 0)
            warnings.Add("Quantity should be positive.");

        return Task.FromResult(warnings);
    }

    /// <summary>
    /// In this stub the unit price is just the product's stored price, rounded. includeDiscounts is
    /// ignored, and the discount is always zero with an empty list, unlike nopCommerce, which
    /// adjusts the price for attributes, tier prices and discounts.
    /// </summary>
    public async Task<(decimal unitPrice, decimal discountAmount, List<Discount> appliedDiscounts)> GetUnitPriceAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts)
    {
        ArgumentNullException.ThrowIfNull(shoppingCartItem);

        var product = await _productService.GetProductByIdAsync(shoppingCartItem.ProductId)
            ?? throw new ArgumentException($"Product {shoppingCartItem.ProductId} of the cart line is not found.", nameof(shoppingCartItem));

        return (Round(product.Price), decimal.Zero, new List<Discount>());
    }

    public async Task<(decimal subTotal, decimal discountAmount, List<Discount> appliedDiscounts)> GetSubTotalAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts)
    {
        var (unitPrice, discountAmount, appliedDiscounts) = await GetUnitPriceAsync(shoppingCartItem, includeDiscounts);
        return (Round(unitPrice * shoppingCartItem.Quantity), discountAmount * shoppingCartItem.Quantity, appliedDiscounts);
    }

    /// <summary>
    /// Always false in this stub, whatever the cart holds, unlike nopCommerce, which gives true
    /// when the product of any line is ship-enabled.
    /// </summary>
    public Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart)
    {
        // the stand-in products have no shipping flag: nothing in this store is shipped
        return Task.FromResult(false);
    }

    public async Task<IList<string>> AddToCartAsync(Customer customer, Product product, ShoppingCartType shoppingCartType, int storeId, int quantity = 1)
    {
        ArgumentNullException.ThrowIfNull(customer);

        var existing = product == null
            ? null
            : (await GetShoppingCartAsync(customer, shoppingCartType, storeId, product.Id)).FirstOrDefault();
        var newQuantity = (existing?.Quantity ?? 0) + quantity;

        var warnings = await GetShoppingCartItemWarningsAsync(customer, shoppingCartType, product, storeId, null, decimal.Zero,
            quantity: newQuantity, shoppingCartItemId: existing?.Id ?? 0);
        if (warnings.Any())
            return warnings;

        var now = DateTime.UtcNow;
        if (existing != null)
        {
            existing.Quantity = newQuantity;
            existing.UpdatedOnUtc = now;
            await _cartRepository.UpdateAsync(existing);
            return warnings;
        }

        await _cartRepository.InsertAsync(new ShoppingCartItem
        {
            CustomerId = customer.Id,
            StoreId = storeId,
            ProductId = product.Id,
            ShoppingCartType = shoppingCartType,
            Quantity = quantity,
            CreatedOnUtc = now,
            UpdatedOnUtc = now
        });

        return warnings;
    }

    public async Task DeleteShoppingCartItemAsync(ShoppingCartItem shoppingCartItem)
    {
        ArgumentNullException.ThrowIfNull(shoppingCartItem);
        await _cartRepository.DeleteAsync(shoppingCartItem);
    }

    private decimal Round(decimal value)
    {
        return _orderSettings.RoundPricesDuringCalculation ? Math.Round(value, 2, MidpointRounding.AwayFromZero) : value;
    }
}
