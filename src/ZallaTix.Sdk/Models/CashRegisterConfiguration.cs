/*
 * JSON-bound cash register settings: authorization tokens, branch id, server address and order
 * prefix. The server address and the prefix have built-in defaults.
 */
using Newtonsoft.Json;

namespace ZallaTix.Sdk.Models
{
    /// <summary>
    /// Конфигурация чекоприемника
    /// </summary>
    public class CashRegisterConfiguration
    {
        [JsonProperty("authorization_token")]
        public string AuthorizationToken { get; set; }

        [JsonProperty("software_authorization")]
        public string SoftwareAuthorization { get; set; }

        [JsonProperty("branch_id")]
        public string BranchId { get; set; }

        [JsonProperty("server")]
        public string Server { get; set; } = "https://pay.yandex.ru";

        /// <summary>
        /// The C# name differs from the JSON key order_mask, and files must use that key.
        /// </summary>
        [JsonProperty("order_mask")]
        public string OrderPrefix { get; set; } = "iiko-integration";
    }
}
