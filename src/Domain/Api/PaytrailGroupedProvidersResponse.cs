/*
 * Holds Paytrail's grouped payment providers and terms. The constructor starts both lists empty,
 * so they are not null when the JSON omits them.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Domain.Api;

public class PaytrailGroupedProvidersResponse
{
    [JsonProperty("terms")]
    public string Terms { get; set; }

    [JsonProperty("groups")]
    public List<PaytrailGroupData> Groups { get; set; }

    [JsonProperty("providers")]
    public List<PaytrailProvider> Providers { get; set; }

    public PaytrailGroupedProvidersResponse()
    {
        Groups = new List<PaytrailGroupData>();
        Providers = new List<PaytrailProvider>();
    }
}
