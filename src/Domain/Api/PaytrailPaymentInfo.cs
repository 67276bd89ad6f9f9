/*
 * Maps a Paytrail payment status reply through Newtonsoft.Json. Amount is a long in minor units.
 * Timestamps such as createdAt and paidAt stay as strings, and cardInfo stays as a raw JToken, so
 * no date or card parsing happens here and any parsing is left to the caller.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Domain.Api;

public class PaytrailPaymentInfo
{
    [JsonProperty("transactionId")]
    public string TransactionId { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("amount")]
    public long Amount { get; set; }

    [JsonProperty("currency")]
    public string Currency { get; set; }

    [JsonProperty("stamp")]
    public string Stamp { get; set; }

    [JsonProperty("reference")]
    public string Reference { get; set; }

    [JsonProperty("createdAt")]
    public string CreatedAt { get; set; }

    [JsonProperty("href")]
    public string Href { get; set; }

    [JsonProperty("provider")]
    public string Provider { get; set; }

    [JsonProperty("filingCode")]
    public string FilingCode { get; set; }

    [JsonProperty("paidAt")]
    public string PaidAt { get; set; }

    [JsonProperty("settlementReference")]
    public string SettlementReference { get; set; }

    [JsonProperty("cardInfo")]
    public JToken CardInfo { get; set; }
}
