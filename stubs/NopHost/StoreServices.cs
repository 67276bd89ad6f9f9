// Stand-in for nopCommerce's store (not its source): registers the store's services (the in-memory stand-ins of stubs/Nop) and the per-request work and store context.
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Http;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.ScheduleTasks;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Services.Themes;
using Nop.Web.Framework.Mvc.Routing;
using ILogger = Nop.Services.Logging.ILogger;

namespace NopHost;

public static class StoreServices
{
    /// <summary>Cookie naming the current customer's id (one of the seeded customers).</summary>
    public const string CustomerCookie = "customer";

    /// <summary>Cookie naming the working currency's code (default: the primary store currency).</summary>
    public const string CurrencyCookie = "currency";

    /// <summary>Cookie naming the store the admin configures (0 = all stores, the default).</summary>
    public const string StoreScopeCookie = "storeScope";

    public static void AddStoreServices(this IServiceCollection services, string rootPath)
    {
        services.AddHttpContextAccessor();
        services.AddHttpClient(NopHttpDefaults.DefaultHttpClient);
        services.AddDistributedMemoryCache();
        services.AddSession();

        // entities live in memory for the life of the host
        services.AddSingleton(typeof(IRepository<>), typeof(MemoryRepository<>));
        services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
        services.AddSingleton<ILocker, MemoryLocker>();
        services.AddSingleton<INopFileProvider>(new NopFileProvider(rootPath));

        services.AddScoped<IStoreContext>(CreateStoreContext);
        services.AddScoped<IWorkContext>(CreateWorkContext);
        services.AddScoped<INopUrlHelper, NopUrlHelper>();
        services.AddScoped<IWebHelper, WebHelper>();
        services.AddScoped<IThemeContext, ThemeContext>();
        services.AddScoped<IEventPublisher, EventPublisher>();
        services.AddScoped<INotificationService, NotificationService>();
        services.AddScoped<ILogger, Logger>();
        services.AddScoped<ISettingService, SettingService>();
        services.AddScoped<ILocalizationService, LocalizationService>();
        services.AddScoped<ILanguageService, LanguageService>();
        services.AddScoped<IStoreService, StoreService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<IAddressService, AddressService>();
        services.AddScoped<IGenericAttributeService, GenericAttributeService>();
        services.AddScoped<ICurrencyService, CurrencyService>();
        services.AddScoped<ICountryService, CountryService>();
        services.AddScoped<IStateProvinceService, StateProvinceService>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<IPriceCalculationService, PriceCalculationService>();
        services.AddScoped<IPriceFormatter, PriceFormatter>();
        services.AddScoped<ITaxService, TaxService>();
        services.AddScoped<IShoppingCartService, ShoppingCartService>();
        services.AddScoped<IOrderService, OrderService>();
        services.AddScoped<IOrderTotalCalculationService, OrderTotalCalculationService>();
        services.AddScoped<IOrderProcessingService, OrderProcessingService>();
        services.AddScoped<IGiftCardService, GiftCardService>();
        services.AddScoped<IRewardPointService, RewardPointService>();
        services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();
        services.AddScoped<IPaymentService, PaymentService>();
        services.AddScoped<IScheduleTaskService, ScheduleTaskService>();
        services.AddScoped<IScheduleTaskRunner, ScheduleTaskRunner>();

        // the store's own settings classes, loaded per request as for the plugin's (PluginLoader)
        foreach (var type in typeof(ISettings).Assembly.GetTypes().Where(IsSettingsType))
            AddSettings(services, type);
    }

    public static bool IsSettingsType(Type type) => type.IsClass && !type.IsAbstract && typeof(ISettings).IsAssignableFrom(type);

    /// <summary>Registers a settings class: per request, loaded by the setting service for the current store.</summary>
    public static void AddSettings(IServiceCollection services, Type settingsType)
    {
        services.AddScoped(settingsType, provider =>
        {
            var store = provider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult();
            return provider.GetRequiredService<ISettingService>().LoadSettingAsync(settingsType, store?.Id ?? 0).GetAwaiter().GetResult();
        });
    }

    private static IStoreContext CreateStoreContext(IServiceProvider provider)
    {
        // Always the lowest-id store, whatever the request host; nopCommerce's store context first
        // matches the request host against each store's hosts and only then falls back to the
        // first store.
        var store = provider.GetRequiredService<IRepository<Store>>().Table.OrderBy(s => s.Id).FirstOrDefault();
        var cookies = provider.GetRequiredService<IHttpContextAccessor>().HttpContext?.Request.Cookies;
        // The admin store scope is read from a cookie here, while nopCommerce keeps it as a
        // generic attribute of the current customer.
        var scope = int.TryParse(cookies?[StoreScopeCookie], out var storeId) && storeId > 0 ? storeId : 0;

        return new StoreContext(store, scope);
    }

    /// <summary>The current customer (the first seeded one, or the one the cookie names), the first published language and the working currency.</summary>
    private static IWorkContext CreateWorkContext(IServiceProvider provider)
    {
        var cookies = provider.GetRequiredService<IHttpContextAccessor>().HttpContext?.Request.Cookies;

        var customers = provider.GetRequiredService<IRepository<Customer>>().Table.Where(c => !c.Deleted).OrderBy(c => c.Id).ToList();
        // No guest customer is ever created, unlike nopCommerce's work context; a missing,
        // unparsable or unknown cookie id falls back to the lowest-id customer that is not
        // deleted.
        var customer = customers.FirstOrDefault(c => int.TryParse(cookies?[CustomerCookie], out var id) && c.Id == id)
            ?? customers.FirstOrDefault();

        // The customer's own language choice and the browser's languages are not consulted, as
        // they can be in nopCommerce.
        var language = provider.GetRequiredService<IRepository<Language>>().Table
            .Where(l => l.Published).OrderBy(l => l.DisplayOrder).ThenBy(l => l.Id).FirstOrDefault();

        var currencies = provider.GetRequiredService<IRepository<Currency>>().Table.Where(c => c.Published).ToList();
        var primaryCurrencyId = provider.GetRequiredService<CurrencySettings>().PrimaryStoreCurrencyId;
        var currency = currencies.FirstOrDefault(c => string.Equals(c.CurrencyCode, cookies?[CurrencyCookie], StringComparison.OrdinalIgnoreCase))
            ?? currencies.FirstOrDefault(c => c.Id == primaryCurrencyId);

        return new WorkContext(customer, language, currency);
    }
}
