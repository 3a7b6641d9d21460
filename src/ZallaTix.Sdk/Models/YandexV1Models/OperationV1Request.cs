using Newtonsoft.Json;

namespace ZallaTix.Sdk.Models.YandexV1Models
{
    #region Запрос

    ///<summary>
    /// Запрос операции
    /// </summary>
    internal class OperationV1Request
    {
        /// <summary>
        /// Идентификатор транзакции из запроса.
        /// </summary>
        [JsonProperty("client_transaction")]
        public string ClientTransaction { get; set; }
    }
    #endregion
}
