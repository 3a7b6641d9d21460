/*
 * Cart totals as strings: amount, external amount, points and label. The Order constructor fills
 * only Amount, with the sum in invariant culture.
 */
using Newtonsoft.Json;

namespace ZallaTix.Sdk.Models.YandexModels
{
    public class Total
    {
        [JsonProperty("amount")]
        public string Amount { get; set; }

        [JsonProperty("externalAmount")]
        public string ExternalAmount { get; set; }

        [JsonProperty("pointsAmount")]
        public string PointsAmount { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }
    }
}
