/*
 * JSON-bound API v1 settings: API key, user token and server base address. The address falls back
 * to a built-in default host when the JSON omits it.
 */
using Newtonsoft.Json;

namespace ZallaTix.Sdk.Models
{
    /// <summary>
    /// Конфигурация API v1
    /// </summary>
    public class ApiV1Configuration
    {
        [JsonProperty("api_key")]
        public string ApiKey { get; set; }

        [JsonProperty("user_token")]
        public string UserToken { get; set; }

        [JsonProperty("server")]
        public string Server { get; set; } = "https://api.qr.yandex.net";
    }
}
