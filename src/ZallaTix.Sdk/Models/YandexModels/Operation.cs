using Newtonsoft.Json;
using System;
using ZallaTix.Sdk.Enums;

namespace ZallaTix.Sdk.Models.YandexModels
{
    public class Operation
    {
        /// <summary>
        /// A Guid, so an operationId that is not a GUID fails the whole deserialization.
        /// </summary>
        [JsonProperty("operationId")]
        public Guid OperationId { get; set; }

        /// <summary>
        /// Parsed from the name string. An unknown name throws here, unlike Order.ReasonCode, which
        /// falls back to UNKNOWN.
        /// </summary>
        [JsonProperty("operationType")]
        public OperationType OperationType { get; set; }

        /// <summary>
        /// A string, not a Guid. In the Response refund example it carries the configured
        /// order_mask prefix.
        /// </summary>
        [JsonProperty("orderId")]
        public string OrderId { get; set; }

        /// <summary>
        /// Строка из положительного числа, сумма операции, руб. двумя знаками после запятой. <br />
        /// Для хабовых списаний и возвратов нужно передать эту сумму в поле cost в ходе проведения операции.
        /// </summary>
        /// <example>"100.00"</example>
        [JsonProperty("amount")]
        public string Amount { get; set; }

        /// <summary>
        /// Also an enum without a lenient converter, so a new status name from the server makes
        /// reading fail.
        /// </summary>
        [JsonProperty("status")]
        public Status Status { get; set; }

        /// <summary>
        /// Причина, код ошибки, ключ с её названием в локализации и сообщение об ошибке.
        /// </summary>
        [JsonProperty("reason")]
        public object Reason { get; set; }

        [JsonProperty("params")]
        public object Params { get; set; }

        [JsonProperty("externalOperationId")]
        public string ExternalOperationId { get; set; }

        /// <summary>
        /// Дата выполнения в формате YYYY-MM-DDThh:mm:ss+03:00, UTC+03:00
        /// </summary>
        [JsonProperty("created")]
        public DateTime Created { get; set; }

        /// <summary>
        /// Дата выполнения в формате YYYY-MM-DDThh:mm:ss+03:00, UTC+03:00
        /// </summary>
        [JsonProperty("updated")]
        public DateTime Updated { get; set; }

        /// <summary>
        /// Код авторизации в сторонней системе
        /// </summary>
        [JsonProperty("approvalCode")]
        public string ApprovalCode { get; set; }
    }

}
