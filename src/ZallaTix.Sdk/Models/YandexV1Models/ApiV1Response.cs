using Newtonsoft.Json;

namespace ZallaTix.Sdk.Models.YandexV1Models
{
    /// <summary>
    /// Base for V1 replies. All fields are nullable, so callers can tell a missing code or error
    /// from zero.
    /// </summary>
    internal class ApiV1Response
    {
        /// <summary>
        /// Код ошибки http
        /// </summary>
        [JsonProperty("code")]
        public int? Code { get; set; }

        /// <summary>
        /// Код ошибки внутренней логики
        /// </summary>
        [JsonProperty("codeError")]
        public int? CodeError { get; set; }

        /// <summary>
        /// Описание ошибки
        /// </summary>
        [JsonProperty("error")]
        public string Error { get; set; }
    }
}
