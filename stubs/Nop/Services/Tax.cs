// Stand-in for nopCommerce (not its source): tax service (Nop.Services.Tax): each product's own VAT rate; payment fees carry no tax.
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;

namespace Nop.Services.Tax;

/// <summary>Prices with or without tax.</summary>
public interface ITaxService
{
    /// <summary>The product price (given without tax) with or without the product's tax, and the tax rate.</summary>
    Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer);

    /// <summary>The payment method fee with or without tax, and the tax rate.</summary>
    Task<(decimal price, decimal taxRate)> GetPaymentMethodAdditionalFeeAsync(decimal price, bool includingTax, Customer customer);
}

/// <summary><see cref="ITaxService"/> (register per request: it reads <see cref="OrderSettings"/>).</summary>
public class TaxService : ITaxService
{
    private readonly OrderSettings _orderSettings;

    public TaxService(OrderSettings orderSettings)
    {
        _orderSettings = orderSettings;
    }

    public Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer)
    {
        var taxRate = product?.TaxRate ?? decimal.Zero;
        if (taxRate < decimal.Zero)
            taxRate = decimal.Zero;

        var result = includingTax ? price + price * taxRate / 100m : price;
        return Task.FromResult((Round(result), taxRate));
    }

    public Task<(decimal price, decimal taxRate)> GetPaymentMethodAdditionalFeeAsync(decimal price, bool includingTax, Customer customer)
    {
        // the store has no tax class for payment fees: the fee is the same with and without tax
        return Task.FromResult((Round(price), decimal.Zero));
    }

    private decimal Round(decimal value)
    {
        return _orderSettings.RoundPricesDuringCalculation ? Math.Round(value, 2, MidpointRounding.AwayFromZero) : value;
    }
}
