// Stand-in for nopCommerce (not its source): currency, country and state entities and currency settings (Nop.Core.Domain.Directory).
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Directory;

/// <summary>A currency; Rate is units of it per one unit of the primary exchange rate currency.</summary>
public class Currency : BaseEntity
{
    public string Name { get; set; }

    public string CurrencyCode { get; set; }

    public decimal Rate { get; set; }

    public string DisplayLocale { get; set; }

    public bool Published { get; set; }

    public int DisplayOrder { get; set; }
}

/// <summary>A country.</summary>
public class Country : BaseEntity
{
    public string Name { get; set; }

    public string TwoLetterIsoCode { get; set; }

    public string ThreeLetterIsoCode { get; set; }
}

/// <summary>A state or province of a country.</summary>
public class StateProvince : BaseEntity
{
    public int CountryId { get; set; }

    public string Name { get; set; }
}

/// <summary>Currency settings.</summary>
public class CurrencySettings : ISettings
{
    public int PrimaryStoreCurrencyId { get; set; }

    public int PrimaryExchangeRateCurrencyId { get; set; }
}
