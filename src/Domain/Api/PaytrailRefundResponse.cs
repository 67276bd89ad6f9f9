/*
 * Reads Paytrail's reply to a refund request: the refund transaction id, the provider and a status
 * string.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Domain.Api
{
    public class PaytrailRefundResponse
    {
        [JsonProperty("transactionId")]
        public string TransactionId { get; set; }

        [JsonProperty("provider")]
        public string Provider { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }
    }
}
