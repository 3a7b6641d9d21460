using Newtonsoft.Json;

namespace ZallaTix.Sdk.Models.YandexV1Models
{
    /// <summary>
    /// Ответ на запрос результата операции
    /// </summary>
    internal class OperationResultV1Response : ApiV1Response
    {
        /// <summary>
        /// Состояния оплаты:<br />
        /// true — Оплата проведена успешно.<br />
        /// false — Не получилось провести оплату, нужно повторить с таким же clientTransaction.<br />
        /// Для холда очаровательного интернет-эквайринга при true необходимо провести IntOperation и запросить квитанцию через invokePayment.
        /// </summary>
        [JsonProperty("result")]
        public bool? Result { get; set; }

        /// <summary>
        /// Кодировка статусов оплаты, недокументированная часть.
        /// </summary>
        [JsonProperty("status")]
        public int? Status { get; set; }

        /// <summary>
        /// Причина, по которой оплата не прошла, дополнительное описание кодов, описанных выше.
        /// </summary>
        [JsonProperty("reason_code")]
        public string ReasonCode { get; set; }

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

}
