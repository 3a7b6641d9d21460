/*
 * Payment method reported for an order: method type, last four card digits and card network, all
 * as raw strings.
 */
using Newtonsoft.Json;
using ZallaTix.Sdk.Enums;

namespace ZallaTix.Sdk.Models.YandexModels
{
    public class PaymentMethod
    {
        [JsonProperty("methodType")]
        public string MethodType { get; set; }

        [JsonProperty("cardLast4")]
        public string CardLast4 { get; set; }

        [JsonProperty("cardNetwork")]
        public string CardNetwork { get; set; }
    }
}
