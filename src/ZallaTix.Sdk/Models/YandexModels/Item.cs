/*
 * One cart line as read from or sent to the payment API. Every money field (total, subtotal, unit
 * prices, final price, points) is a string, so amounts pass through unparsed and unaffected by
 * machine culture. The Order constructor fills only ProductId, Title, Quantity and Total, with the
 * total written in invariant culture.
 */
using Newtonsoft.Json;

namespace ZallaTix.Sdk.Models.YandexModels
{
    public class Item
    {
        [JsonProperty("productId")]
        public string ProductId { get; set; }

        /// <summary>
        /// Quantity is a nested object, and its count is a string as well.
        /// </summary>
        [JsonProperty("quantity")]
        public Quantity Quantity { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("skuId")]
        public string SkuId { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("total")]
        public string Total { get; set; }

        [JsonProperty("subtotal")]
        public string Subtotal { get; set; }

        [JsonProperty("discountedUnitPrice")]
        public string DiscountedUnitPrice { get; set; }

        [JsonProperty("unitPrice")]
        public string UnitPrice { get; set; }

        [JsonProperty("measurements")]
        public string Measurements { get; set; }

        [JsonProperty("receipt")]
        public string Receipt { get; set; }

        [JsonProperty("finalPrice")]
        public string FinalPrice { get; set; }

        [JsonProperty("pointsAmount")]
        public string PointsAmount { get; set; }

        [JsonProperty("features")]
        public string Features { get; set; }
    }
}
