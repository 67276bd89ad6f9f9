// Stand-in for nopCommerce (not its source): products, price calculation and price formatting (Nop.Services.Catalog).
using System.Globalization;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Catalog;

/// <summary>Products.</summary>
public interface IProductService
{
    Task<Product> GetProductByIdAsync(int productId);
}

/// <summary><see cref="IProductService"/> over the product repository.</summary>
public class ProductService : IProductService
{
    private readonly IRepository<Product> _productRepository;

    public ProductService(IRepository<Product> productRepository)
    {
        _productRepository = productRepository;
    }

    public async Task<Product> GetProductByIdAsync(int productId)
    {
        return productId <= 0 ? null : await _productRepository.GetByIdAsync(productId);
    }
}

/// <summary>Price calculation (the plugin only injects it; cart prices come from IShoppingCartService).</summary>
public interface IPriceCalculationService
{
}

/// <summary><see cref="IPriceCalculationService"/>.</summary>
public class PriceCalculationService : IPriceCalculationService
{
}

/// <summary>Rounds and formats prices.</summary>
public interface IPriceFormatter
{
    /// <summary>The price (already in the working currency) as text, with the currency when asked and the tax note when asked.</summary>
    Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax);

    /// <summary>The value rounded to the currency's two decimals.</summary>
    Task<decimal> RoundPriceAsync(decimal value, Currency currency = null);
}

/// <summary><see cref="IPriceFormatter"/> using the working currency (register per request).</summary>
public class PriceFormatter : IPriceFormatter
{
    private readonly IWorkContext _workContext;

    public PriceFormatter(IWorkContext workContext)
    {
        _workContext = workContext;
    }

    public async Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax)
    {
        var currency = await _workContext.GetWorkingCurrencyAsync();
        var rounded = Math.Round(price, 2, MidpointRounding.AwayFromZero);

        string text;
        if (!showCurrency)
            text = rounded.ToString("N2", GetCulture(currency));
        else if (!string.IsNullOrWhiteSpace(currency?.DisplayLocale))
            text = rounded.ToString("C", GetCulture(currency));
        else
            text = $"{rounded.ToString("N2", CultureInfo.InvariantCulture)} {currency?.CurrencyCode}".TrimEnd();

        return showTax ? $"{text} incl tax" : text;
    }

    public Task<decimal> RoundPriceAsync(decimal value, Currency currency = null)
    {
        return Task.FromResult(Math.Round(value, 2, MidpointRounding.AwayFromZero));
    }

    private static CultureInfo GetCulture(Currency currency)
    {
        if (string.IsNullOrWhiteSpace(currency?.DisplayLocale))
            return CultureInfo.InvariantCulture;

        try
        {
            return CultureInfo.GetCultureInfo(currency.DisplayLocale);
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.InvariantCulture;
        }
    }
}
