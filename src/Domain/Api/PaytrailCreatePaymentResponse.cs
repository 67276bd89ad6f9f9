/*
 * Types that Newtonsoft.Json fills from Paytrail's reply to a create-payment call, plus an error
 * body with a status and a message. Providers arrive both as a flat list and nested inside groups,
 * and each provider carries a URL together with form fields. Parts whose shape is not fixed here,
 * customProviders and the error meta, are kept as raw JToken.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Domain.Api;

public class PaytrailCreatePaymentResponse
{
    [JsonProperty("transactionId")]
    public string TransactionId { get; set; }

    [JsonProperty("href")]
    public string Href { get; set; }

    [JsonProperty("terms")]
    public string Terms { get; set; }

    [JsonProperty("reference")]
    public string Reference { get; set; }

    [JsonProperty("groups")]
    public List<PaytrailGroupData> Groups { get; set; }

    [JsonProperty("providers")]
    public List<PaytrailProvider> Providers { get; set; }

    [JsonProperty("customProviders")]
    public JToken CustomProviders { get; set; }
}

public class PaytrailProvider
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("icon")]
    public string Icon { get; set; }

    [JsonProperty("svg")]
    public string Svg { get; set; }

    [JsonProperty("group")]
    public string Group { get; set; }

    [JsonProperty("url")]
    public string Url { get; set; }

    /// <summary>
    /// Name and value pairs listed for this provider alongside its Url.
    /// </summary>
    [JsonProperty("parameters")]
    public List<PaytrailFormField> Parameters { get; set; }
}

public class PaytrailFormField
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("value")]
    public string Value { get; set; }
}

public class PaytrailGroupData
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("icon")]
    public string Icon { get; set; }

    [JsonProperty("svg")]
    public string Svg { get; set; }

    /// <summary>
    /// Groups reuse PaytrailProvider, so a provider has the same shape in a group as in the flat
    /// list.
    /// </summary>
    [JsonProperty("providers")]
    public List<PaytrailProvider> Providers { get; set; }
}

public class PaytrailError
{
    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("message")]
    public string Message { get; set; }

    [JsonProperty("meta")]
    public JToken Meta { get; set; }
}
