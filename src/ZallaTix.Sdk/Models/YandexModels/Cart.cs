/*
 * Cart part of an order: line items, totals and identifiers. Coupons, discounts and measurements
 * are plain objects, so the JSON deserializer accepts any shape for them and leaves the contents
 * untyped.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ZallaTix.Sdk.Models.YandexModels
{
    public class Cart
    {
        [JsonProperty("items")]
        public ICollection<Item> Items { get; set; }

        [JsonProperty("total")]
        public Total Total { get; set; }

        [JsonProperty("cartId")]
        public string CartId { get; set; }

        [JsonProperty("externalId")]
        public string ExternalId { get; set; }

        [JsonProperty("coupons")]
        public object Coupons { get; set; }

        [JsonProperty("discounts")]
        public object Discounts { get; set; }

        [JsonProperty("measurements")]
        public object Measurements { get; set; }
    }
}
