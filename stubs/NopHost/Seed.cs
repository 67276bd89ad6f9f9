// Stand-in for nopCommerce's store (not its source): the store's data at start -- store, currencies, language, customers, products, a cart and settings.
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Configuration;

namespace NopHost;

/// <summary>
/// Fills a new store database with one store, the EUR and SEK currencies, one language, Finland,
/// two customers with billing addresses, three products placed in the first customer's cart, and
/// currency and order settings. Later records take the Ids of records inserted before them (store,
/// country, address, customer, product, euro), so the order of inserts matters.
/// </summary>
public static class Seed
{
    public static async Task RunAsync(IServiceProvider services, string storeUrl)
    {
        var store = new Store { Name = "Stand-in store", Url = storeUrl, DisplayOrder = 1 };
        await services.GetRequiredService<IRepository<Store>>().InsertAsync(store);

        var currencies = services.GetRequiredService<IRepository<Currency>>();
        var euro = new Currency { Name = "Euro", CurrencyCode = "EUR", Rate = 1m, DisplayLocale = "fi-FI", Published = true, DisplayOrder = 1 };
        await currencies.InsertAsync(euro);
        await currencies.InsertAsync(new Currency { Name = "Swedish krona", CurrencyCode = "SEK", Rate = 11.2m, DisplayLocale = "sv-SE", Published = true, DisplayOrder = 2 });

        await services.GetRequiredService<IRepository<Language>>().InsertAsync(new Language
        {
            Name = "English", LanguageCulture = "en-US", UniqueSeoCode = "en", Published = true, DisplayOrder = 1
        });

        var finland = new Country { Name = "Finland", TwoLetterIsoCode = "FI", ThreeLetterIsoCode = "FIN" };
        await services.GetRequiredService<IRepository<Country>>().InsertAsync(finland);

        var customer = await AddCustomerAsync(services, finland, "Maija", "Meikäläinen", "maija.meikalainen@example.com", "Mannerheimintie 1", "00100", "Helsinki", "+358401234567");
        await AddCustomerAsync(services, finland, "Matti", "Virtanen", "matti.virtanen@example.com", "Hämeenkatu 5", "33100", "Tampere", "+358407654321");

        var products = services.GetRequiredService<IRepository<Product>>();
        var cartItems = services.GetRequiredService<IRepository<ShoppingCartItem>>();
        foreach (var (name, sku, price, taxRate, quantity) in new[]
        {
            ("Coffee grinder", "GRINDER-1", 39.90m, 24m, 1),
            ("Rye bread", "BREAD-2", 4.35m, 14m, 2),
            ("Paperback novel", "BOOK-3", 12.50m, 10m, 1)
        })
        {
            var product = new Product { Name = name, Sku = sku, Price = price, TaxRate = taxRate, Published = true };
            await products.InsertAsync(product);
            await cartItems.InsertAsync(new ShoppingCartItem
            {
                StoreId = store.Id, CustomerId = customer.Id, ProductId = product.Id, ShoppingCartType = ShoppingCartType.ShoppingCart,
                Quantity = quantity, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow
            });
        }

        var settingService = services.GetRequiredService<ISettingService>();
        await settingService.SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = euro.Id, PrimaryExchangeRateCurrencyId = euro.Id });
        await settingService.SaveSettingAsync(new OrderSettings { TermsOfServiceOnOrderConfirmPage = true });
    }

    private static async Task<Customer> AddCustomerAsync(IServiceProvider services, Country country, string firstName, string lastName,
        string email, string street, string zip, string city, string phone)
    {
        var address = new Address
        {
            FirstName = firstName, LastName = lastName, Email = email, CountryId = country.Id,
            Address1 = street, ZipPostalCode = zip, City = city, PhoneNumber = phone
        };
        await services.GetRequiredService<IRepository<Address>>().InsertAsync(address);

        var customer = new Customer { CustomerGuid = Guid.NewGuid(), Email = email, BillingAddressId = address.Id };
        await services.GetRequiredService<IRepository<Customer>>().InsertAsync(customer);
        return customer;
    }
}
