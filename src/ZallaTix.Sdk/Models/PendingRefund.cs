/*
 * Refund data kept for later sending: transaction id, API version and serialized request body.
 */
using ZallaTix.Sdk.Enums;

namespace ZallaTix.Sdk.Models
{
    public class PendingRefund
    {
        public string TransactionId { get; set; }
        public YPayApiVersion ApiVersion { get; set; }
        public string RequestJson { get; set; }
    }
}
