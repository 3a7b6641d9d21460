/*
 * Holds the quick-pay payment status string read from an API reply.
 */
using Newtonsoft.Json;

namespace ZallaTix.Sdk.Models
{
    public class PaymentResponse
    {
        /// <example>RESULT_OK</example>
        [JsonProperty("quickpayPaymentStatus")]
        public string QuickPayPaymentStatus{ get; set; }
    }
}
