// Stand-in for nopCommerce (not its source): address entity and common settings (Nop.Core.Domain.Common).
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Common;

/// <summary>A postal address.</summary>
public class Address : BaseEntity
{
    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string Email { get; set; }

    public string Company { get; set; }

    public int? CountryId { get; set; }

    public int? StateProvinceId { get; set; }

    public string City { get; set; }

    public string Address1 { get; set; }

    public string Address2 { get; set; }

    public string ZipPostalCode { get; set; }

    public string PhoneNumber { get; set; }
}

/// <summary>Common settings.</summary>
public class CommonSettings : ISettings
{
    /// <summary>Whether terms of service links open in a popup.</summary>
    public bool PopupForTermsOfServiceLinks { get; set; } = true;
}
