using Newtonsoft.Json;

namespace ZallaTix.Sdk.Models
{
    ///<summary>
    /// Модель запроса на создание сессии
    /// </summary>
    public class StartSessionRequest
    {
        /// <summary>
        /// Uses camelCase keys, unlike the quickpay_id and cpqr_payload keys of the V1 request. The
        /// payload goes out as a JSON string, not as a nested object.
        /// </summary>
        [JsonProperty("quickpayId")]
        public string QuickpayId { get; set; }

        /// <summary>
        /// Payload — сериализация события на чтение QR-кода в формате JSON.
        /// Пример: 
        ///     * Полный:
        ///     {"cpqrPayload": {"address": "ул. Пушкина, д. Колотушкина, ТЦ Вася","latitude":
        ///     "55.1658124","longitude":"37.373079","merchantId":
        ///     "&lt;merchant-id&gt;","currencyCode": "RUB", "amount": "
        ///     407.66", "orderId": "175194128"}}
        ///     * Минимальный:
        ///     {"cpqrPayload": {"merchantId": "&lt;merchant-id&gt;","currencyCode": "RUB", "amount": "407.66"}}
        /// </summary>
        [JsonProperty("cpqrPayload")]
        public string CpqrPayload { get; set; }
    }
}
