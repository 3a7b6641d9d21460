using Newtonsoft.Json;

namespace ZallaTix.Sdk.Models.YandexV1Models
{

    #region Ответ
    /// <summary>
    /// Ответ на запрос создания операции Quickpay
    /// </summary>
    internal class CreateOperationV1Response : ApiV1Response
    {
        /// <summary>
        /// Положительные ответы авторизации:<br />
        /// RESULT_OK — Пользователь одобрил оплату, деньги со счета будут списаны.<br />
        /// REDIRECTING — Нужно перейти в банк, чтобы провести оплату.<br />
        ///<br />отрицательные ответы авторизации (остальные значения):<br />
        /// AUTH_STATUS_UNSUCCESSFUL — Неуспешная авторизация, причина в правом поле.<br />
        /// AUTH_ACTION_NEEDED — Нужно дополнительное действие для авторизации (проверка баланса через отдельное API).<br />
        /// AUTH_DIFFERENT_FEATURE — Неуспешная авторизация, но предлагается альтернативный метод авторизации.<br />
        /// AUTH_SERVICE_FAILURE — Ошибка сервиса, повторить авторизацию не ранее чем через 2-3 секунды.<br />
        /// AUTH_DUPLICATE — Дубликат запроса авторизации, повторить не ранее чем через 2-3 секунды.<br />
        /// AUTH_CANCELLED — Отмена авторизации.
        /// </summary>
        [JsonProperty("payment_status")]
        public string PaymentStatus { get; set; }

        /// <summary>
        /// Sale-токен успешной авторизации для холда очаровательного интернет-эквайринга, действует 20 минут.<br />
        /// Сейчас нужно вызвать сначала checkoutUrl, потом через 2.5 секунды invokePayment, потом invokePayment<br />
        /// раз в секунду, с таймаутом в 2 секунды, но не более 32 секунд.<br />
        /// Обратите внимание, на тестовом стенде не работает checkoutUrl, его нужно пропускать.<br />
        /// Смотрите точную инструкцию в разделе со сценариями интеграции.
        /// </summary>
        [JsonProperty("sale_token")]
        public string SaleToken { get; set; }

    }
    #endregion
}
