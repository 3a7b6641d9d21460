using Newtonsoft.Json;

namespace ZallaTix.Sdk.Models.YandexV1Models
{
    ///<summary>
    /// Модель запроса на создание сессии
    /// </summary>
    internal class StartSessionV1Request
    {
        /// <summary>
        /// QuickPay-идентификатор, который вы хотите обработать.<br />
        /// Используется, если cpqr_payload передан не полностью, вместо этого идентификатора будет использоваться<br />
        /// subscriptionId из payload.<br />
        /// В случае передачи quickpay_id, считывать QR не нужно, данные берутся по API из базы по идентификатору.
        /// </summary>
        [JsonProperty("quickpay_id")]
        public string QuickpayId { get; set; }

        /// <param name="CpqrPayload">
        /// Payload — сериализация события на чтение QR-кода в формате JSON.<br />
        /// Пример:<br />
        /// Полный:<br />
        /// {"cpqrPayload": {"address": "ул. Пушкина, д. Колотушкина, ТЦ Вася","latitude":<br />
        /// "55.1658124","longitude":"37.373079","merchantId":<br />
        /// "&lt;merchant-id&gt;","currencyCode": "RUB", "amount": "<br />
        /// 407.66", "orderId": "175194128"}}<br />
        /// Минимальный:<br />
        /// {"cpqrPayload": {"merchantId": "&lt;merchant-id&gt;","currencyCode": "RUB", "amount": "407.66"}}
        /// </param>
        [JsonProperty("cpqr_payload")]
        public string CpqrPayload { get; set; }
    }
}
