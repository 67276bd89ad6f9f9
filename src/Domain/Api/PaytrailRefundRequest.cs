/*
 * Body of a Paytrail refund request, serialized by Newtonsoft.Json: a minor-unit amount, an email,
 * the refund's own stamp and reference, and callback URLs that reuse PaytrailCallbackUrls.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Domain.Api
{
    public class PaytrailRefundRequest
    {
        [JsonProperty("amount")]
        public long Amount { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("refundStamp")]
        public string RefundStamp { get; set; }

        [JsonProperty("refundReference")]
        public string RefundReference { get; set; }

        [JsonProperty("callbackUrls")]
        public PaytrailCallbackUrls CallbackUrls { get; set; }
    }
}
