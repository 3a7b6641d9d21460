/*
 * Item quantity with count, availability and label, all as strings; the Order constructor fills
 * only Count.
 */
using Newtonsoft.Json;

namespace ZallaTix.Sdk.Models.YandexModels
{
    public class Quantity
    {
        [JsonProperty("count")]
        public string Count { get; set; }

        [JsonProperty("available")]
        public string Available { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }
    }
}
