/*
 * Request body for creating a Paytrail payment. Newtonsoft.Json serializes it, writing each
 * property under the camel-case name in its JsonProperty attribute. The top-level request carries
 * the amount, line items, customer, two addresses and two sets of URLs, and the nested classes
 * below describe those parts.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Domain.Api;

public class PaytrailCreatePaymentRequest
{
    [JsonProperty("stamp")]
    public string Stamp { get; set; }

    [JsonProperty("reference")]
    public string Reference { get; set; }

    /// <summary>
    /// Held as a long, so the amount is a whole number of minor units, for example cents, rather
    /// than a decimal.
    /// </summary>
    [JsonProperty("amount")]
    public long Amount { get; set; }

    [JsonProperty("currency")]
    public string Currency { get; set; }

    [JsonProperty("language")]
    public string Language { get; set; }

    [JsonProperty("items")]
    public List<PaytrailItem> Items { get; set; }

    [JsonProperty("customer")]
    public PaytrailCustomer Customer { get; set; }

    [JsonProperty("deliveryAddress")]
    public PaytrailAddress DeliveryAddress { get; set; }

    [JsonProperty("invoicingAddress")]
    public PaytrailAddress InvoicingAddress { get; set; }

    [JsonProperty("redirectUrls")]
    public PaytrailCallbackUrls RedirectUrls { get; set; }

    [JsonProperty("callbackUrls")]
    public PaytrailCallbackUrls CallbackUrls { get; set; }

    /// <summary>
    /// Nullable, so it stays null when no delay is set.
    /// </summary>
    [JsonProperty("callbackDelay")]
    public int? CallbackDelay { get; set; }
}

public class PaytrailItem
{
    [JsonProperty("unitPrice")]
    public long UnitPrice { get; set; }

    [JsonProperty("units")]
    public int Units { get; set; }

    [JsonProperty("vatPercentage")]
    public decimal VatPercentage { get; set; }

    [JsonProperty("productCode")]
    public string ProductCode { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }

    [JsonProperty("category")]
    public string Category { get; set; }

    [JsonProperty("stamp")]
    public string Stamp { get; set; }

    /// <summary>
    /// Line total in the same units as UnitPrice, computed in long arithmetic: a unit price of 1250
    /// with 3 units gives 3750. Newtonsoft.Json serializes properties, not methods, so this total
    /// is not part of the JSON.
    /// </summary>
    public long TotalMinor() => UnitPrice * Units;
}

public class PaytrailCustomer
{
    [JsonProperty("email")]
    public string Email { get; set; }

    [JsonProperty("firstName")]
    public string FirstName { get; set; }

    [JsonProperty("lastName")]
    public string LastName { get; set; }

    [JsonProperty("phone")]
    public string Phone { get; set; }

    [JsonProperty("vatId")]
    public string VatId { get; set; }

    [JsonProperty("companyName")]
    public string CompanyName { get; set; }
}

public class PaytrailAddress
{
    [JsonProperty("streetAddress")]
    public string StreetAddress { get; set; }

    [JsonProperty("postalCode")]
    public string PostalCode { get; set; }

    [JsonProperty("city")]
    public string City { get; set; }

    [JsonProperty("county")]
    public string County { get; set; }

    [JsonProperty("country")]
    public string Country { get; set; }
}

/// <summary>
/// One class serves both RedirectUrls and CallbackUrls, each holding a success address and a cancel
/// address.
/// </summary>
public class PaytrailCallbackUrls
{
    [JsonProperty("success")]
    public string Success { get; set; }

    [JsonProperty("cancel")]
    public string Cancel { get; set; }
}
