using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ZallaTix.Sdk.Enums;

namespace ZallaTix.Sdk.Models
{
    /// <summary>
    /// Конфигурация
    /// </summary>
    public class YPayConfiguration
    {
        /// <summary>
        /// Запрет оплаты с помощью CPQR кодов.
        /// </summary>
        [JsonProperty("cpqr_disabled")]
        public bool CpqrDisabled { get; set; }

        /// <summary>
        /// Имя COM порта для выгрузки комманд.
        /// Если портов больше 1 - поставщиком будет выбран первый порт с именем COM
        /// </summary>
        [JsonProperty("serial_port_name")]
        public string SerialPortName { get; set; }


        /// <summary>
        /// Сервер, для проведения транзакций яндекса, при наличии таковых
        /// </summary>
        [JsonProperty("server")]
        public string Server { get; set; }


        /// <summary>
        /// Токен, выдаваемый яндексом для работы API через вебсокеты
        /// </summary>
        [JsonProperty("authorization_token")]
        public string AuthorizationToken { get; set; }

        /// <summary>
        /// Токен, выдаваемый яндексом для работы API, после исполнения сертификации 
        /// </summary>
        [JsonProperty("software_authorization")]
        public string SoftwareAuthorization { get; set; }

        /// <summary>
        /// BranchId
        /// </summary>
        [JsonProperty("branch_id")]
        public string BranchId { get; set; }

        /// <summary>
        /// Префикс заказа.
        /// </summary>
        [JsonProperty("order_mask")]
        public string OrderPrefix { get; set; }

        /// <summary>
        /// Конфигурация чекоприемника
        /// </summary>
        [JsonProperty("cash_register")]
        public CashRegisterConfiguration CashRegister { get; set; } = new CashRegisterConfiguration();
        
        /// <summary>
        /// Конфигурация API v1
        /// </summary>
        [JsonProperty("api_v1")]
        public ApiV1Configuration ApiV1 { get; set; } = new ApiV1Configuration();

        /// <summary>
        /// Версия API
        /// </summary>
        [JsonProperty("api_version")]
        [JsonConverter(typeof(StringEnumConverter))]
        public YPayApiVersion ApiVersion { get; set; } = YPayApiVersion.V1;
    }
}
