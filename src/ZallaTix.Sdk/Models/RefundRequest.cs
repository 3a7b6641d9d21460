using Newtonsoft.Json;

namespace ZallaTix.Sdk.Models
{
    /// <summary>
    /// RefundAmount is a string with a dot and two decimals, for example "100.60". Format it with
    /// the invariant culture, not "100,60".
    /// </summary>
    public class RefundRequest
    {
        [JsonProperty("branchId")]
        public string BranchId { get; set; }

        [JsonProperty("externalOperationId")]
        public string ExternalOperationId { get; set; }

        /// <summary>
        /// Из спецификации: возврат денежных средств, руб. двумя знаками после запятой. <br />
        /// Положительное число в формате строки, например "100.60".
        /// </summary>
        [JsonProperty("refundAmount")]
        public string RefundAmount { get; set; }
    }
}
