using Newtonsoft.Json;

namespace ZallaTix.Sdk.Models.YandexV1Models
{
    #region Запрос

    /// <summary>
    ///     Запрос на создание операции Quickpay
    /// </summary>
    internal class CreateOperationV1Request
    {
        /// <summary>
        /// Идентификатор кассы.<br />
        /// Если не указан, то по ограничениям API для api.qr.yandex.net будет использоваться значение из запроса GET<br />
        /// /useradmin/boxAccess, которые вернет первый объект posId приложения.<br />
        /// Для приложений по умолчанию указывается использовать @users-catalog-hub:super-admin:super-admin```.
        /// </summary>
        [JsonProperty("posId")]
        public string PosId { get; set; }

        /// <summary>
        /// Идентификатор кассира.<br />
        /// Если не указан, то по ограничениям API для api.qr.yandex.net будет ошибка 401.<br />
        /// Должен указывать значение из запроса GET useradmin/cashiers.
        /// </summary>
        [JsonProperty("cashierId")]
        public string CashierId { get; set; }

        /// <summary>
        /// Payload — сериализация события на чтение QR-кода в формате JSON.<br />
        /// Пример:<br />
        /// Полный:<br />
        /// {"cpqrPayload": {"address": "ул. Пушкина, д. Колотушкина, ТЦ Вася","latitude":<br />
        /// "55.1658124","longitude":"37.373079","merchantId":<br />
        /// "&lt;merchant-id&gt;","currencyCode": "RUB", "amount": "<br />
        /// 407.66", "orderId": "175194128"}}<br />
        /// Минимальный:<br />
        /// {"cpqrPayload": {"merchantId": "&lt;merchant-id&gt;","currencyCode": "RUB", "amount": "407.66"}}
        /// </summary>
        [JsonProperty("cpqr_payload")]
        public string CpqrPayload { get; set; }

        /// <summary>
        /// Идентификатор, который вы хотите обработать.<br />
        /// Используется, если cpqr_payload передан не полностью, вместо этого идентификатора будет использоваться<br />
        /// subscriptionId из payload.<br />
        /// В случае передачи quickpay_id считывать QR не нужно, данные берутся по API из базы по идентификатору.
        /// </summary>
        [JsonProperty("quickpay_id")]
        public string QuickpayId { get; set; }

        /// <summary>
        /// Идентификатор транзакции, может использоваться для дополнительной аутентификации, но если есть<br />
        /// опасения дубликации, то по возможности старайтесь его всегда ставить.
        /// </summary>
        [JsonProperty("client_transaction")]
        public string ClientTransaction { get; set; }

        /// <summary>
        /// Сумма в рублях, указываем суммой корзины.
        /// </summary>
        [JsonProperty("cost")]
        public decimal Cost { get; set; }

        /// <summary>
        /// Комментарий операции, не обрабатывается для Quick Pay.
        /// </summary>
        [JsonProperty("comment")]
        public string Comment { get; set; }

        /// <summary>
        /// Состав корзины.
        /// </summary>
        [JsonProperty("cart")]
        public CartV1 Cart { get; set; }

    }
    #endregion
}
