/*
 * Refund reply wrapping the single operation that the API returns for it.
 */
using Newtonsoft.Json;
using ZallaTix.Sdk.Models.YandexModels;

namespace ZallaTix.Sdk.Models
{
    public class RefundResponse
    {
        [JsonProperty("operation")]
        public Operation Operation { get; set; }
    }
}
