using Newtonsoft.Json;
using System.Collections.Generic;

namespace ZallaTix.Sdk.Models.YandexV1Models
{
    /// <summary>
    /// Полная корзина
    /// </summary>
    internal class CartV1
    {
        /// <summary>
        /// Отдельная позиция в корзине.
        /// </summary>
        [JsonProperty("items")]
        public ICollection<CartItemV1> Items { get; set; }
    }

    /// <summary>
    /// Позиция в корзине.
    /// </summary>
    internal class CartItemV1
    {
        /// <summary>
        /// Уникальный идентификатор позиции.
        /// </summary>
        [JsonProperty("productId")]
        public string ProductId { get; set; }

        /// <summary>
        /// Наименование позиции.
        /// </summary>
        [JsonProperty("title")]
        public string Title { get; set; }

        /// <summary>
        /// Описание позиции.
        /// </summary>
        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// Количество товара.
        /// </summary>
        [JsonProperty("quantity")]
        public QuantityV1 Quantity { get; set; }

        /// <summary>
        /// Цена за 1 ед. товара.
        /// </summary>
        [JsonProperty("unit_price")]
        public decimal UnitPrice { get; set; }

        /// <summary>
        /// Стоимость товара с учетом скидок и округлений. Это значение считается сервером, клиент при вызове API не должен<br />
        /// его передавать или не должен доверять этому значению, если оно уже передано.
        /// </summary>
        [JsonProperty("cost")]
        public decimal Cost { get; set; }
    }

    /// <summary>
    /// Колличество
    /// </summary>
    internal class QuantityV1
    {
        /// <summary>
        /// Количество элементов в корзине с данным productId.
        /// </summary>
        [JsonProperty("count")]
        public decimal Count { get; set; }
    }
}
