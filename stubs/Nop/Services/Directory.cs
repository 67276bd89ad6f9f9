// Stand-in for nopCommerce (not its source): currencies, countries and states (Nop.Services.Directory), in memory.
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Directory;

/// <summary>Currencies and conversion between them by their rates.</summary>
public interface ICurrencyService
{
    Task<Currency> GetCurrencyByIdAsync(int currencyId);

    /// <summary>The currency with the ISO code (any case); null when missing.</summary>
    Task<Currency> GetCurrencyByCodeAsync(string currencyCode);

    /// <summary>Currencies by display order; unpublished ones only with <paramref name="showHidden"/>.</summary>
    Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false, int storeId = 0);

    /// <summary>An amount of the primary store currency in the target currency.</summary>
    Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency);
}

/// <summary><see cref="ICurrencyService"/> over the currency repository (register per request: it reads <see cref="CurrencySettings"/>).</summary>
public class CurrencyService : ICurrencyService
{
    private readonly IRepository<Currency> _currencyRepository;
    private readonly CurrencySettings _currencySettings;

    public CurrencyService(IRepository<Currency> currencyRepository, CurrencySettings currencySettings)
    {
        _currencyRepository = currencyRepository;
        _currencySettings = currencySettings;
    }

    public async Task<Currency> GetCurrencyByIdAsync(int currencyId)
    {
        return currencyId <= 0 ? null : await _currencyRepository.GetByIdAsync(currencyId);
    }

    public Task<Currency> GetCurrencyByCodeAsync(string currencyCode)
    {
        if (string.IsNullOrWhiteSpace(currencyCode))
            return Task.FromResult<Currency>(null);

        var code = currencyCode.Trim();
        return Task.FromResult(_currencyRepository.Table
            .OrderBy(c => c.DisplayOrder)
            .ThenBy(c => c.Id)
            .FirstOrDefault(c => string.Equals(c.CurrencyCode, code, StringComparison.OrdinalIgnoreCase)));
    }

    public Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false, int storeId = 0)
    {
        // every currency is available in every store
        IList<Currency> currencies = _currencyRepository.Table
            .Where(c => showHidden || c.Published)
            .OrderBy(c => c.DisplayOrder)
            .ThenBy(c => c.Id)
            .ToList();

        return Task.FromResult(currencies);
    }

    public async Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency)
    {
        return ConvertCurrency(amount, await GetPrimaryStoreCurrencyAsync(), targetCurrency);
    }

    /// <summary>The amount of the source currency in the target currency.</summary>
    private static decimal ConvertCurrency(decimal amount, Currency sourceCurrency, Currency targetCurrency)
    {
        ArgumentNullException.ThrowIfNull(sourceCurrency);
        ArgumentNullException.ThrowIfNull(targetCurrency);

        if (sourceCurrency.Id == targetCurrency.Id || amount == decimal.Zero)
            return amount;

        // both rates are against the same exchange rate currency
        if (sourceCurrency.Rate <= decimal.Zero)
            throw new NopException($"Exchange rate not found for currency [{sourceCurrency.Name}]");
        if (targetCurrency.Rate <= decimal.Zero)
            throw new NopException($"Exchange rate not found for currency [{targetCurrency.Name}]");

        return amount / sourceCurrency.Rate * targetCurrency.Rate;
    }

    private async Task<Currency> GetPrimaryStoreCurrencyAsync()
    {
        return await GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId)
            ?? throw new NopException("Primary store currency cannot be loaded");
    }
}

/// <summary>Countries.</summary>
public interface ICountryService
{
    Task<Country> GetCountryByIdAsync(int countryId);

    /// <summary>The address's country; null when it has none.</summary>
    Task<Country> GetCountryByAddressAsync(Address address);
}

/// <summary><see cref="ICountryService"/> over the country repository.</summary>
public class CountryService : ICountryService
{
    private readonly IRepository<Country> _countryRepository;

    public CountryService(IRepository<Country> countryRepository)
    {
        _countryRepository = countryRepository;
    }

    public async Task<Country> GetCountryByIdAsync(int countryId)
    {
        return countryId <= 0 ? null : await _countryRepository.GetByIdAsync(countryId);
    }

    public async Task<Country> GetCountryByAddressAsync(Address address)
    {
        return address?.CountryId is int id ? await GetCountryByIdAsync(id) : null;
    }
}

/// <summary>States and provinces.</summary>
public interface IStateProvinceService
{
    Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId);

    /// <summary>The address's state; null when it has none.</summary>
    Task<StateProvince> GetStateProvinceByAddressAsync(Address address);
}

/// <summary><see cref="IStateProvinceService"/> over the state repository.</summary>
public class StateProvinceService : IStateProvinceService
{
    private readonly IRepository<StateProvince> _stateProvinceRepository;

    public StateProvinceService(IRepository<StateProvince> stateProvinceRepository)
    {
        _stateProvinceRepository = stateProvinceRepository;
    }

    public async Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId)
    {
        return stateProvinceId <= 0 ? null : await _stateProvinceRepository.GetByIdAsync(stateProvinceId);
    }

    public async Task<StateProvince> GetStateProvinceByAddressAsync(Address address)
    {
        return address?.StateProvinceId is int id ? await GetStateProvinceByIdAsync(id) : null;
    }
}
