using Newtonsoft.Json;

namespace ZallaTix.Sdk.Models.YandexV1Models
{
    /// <summary>
    /// Запрос возврата
    /// </summary>
    internal class ReturnOperationV1Request : OperationV1Request
    {
        /// <summary>
        /// Сумма в рублях, которую вы хотите вернуть.
        /// </summary>
        [JsonProperty("cost")]
        public decimal Cost { get; set; }

        /// <summary>
        /// Номер возврата/чека, к которому относится открытие.<br />
        /// Возможно указать уникальную строку. Если указать уже зарегистрированную операцию - будет возвращен ответ о<br />
        /// существующей операции.
        /// </summary>
        [JsonProperty("refundId")]
        public string RefundId { get; set; }
    }
}
