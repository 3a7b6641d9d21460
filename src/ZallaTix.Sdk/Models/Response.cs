using Newtonsoft.Json;

namespace ZallaTix.Sdk.Models
{
    /// <summary>
    /// Common reply envelope. Error replies add reasonCode, reason or details, and Data can still
    /// hold an operation, as in the FAILURE example.
    /// </summary>
    public class Response<T>
        where T : class
    {        
        /// <summary>
        /// Read from the body's code field, for example 500 or 400 in the error examples below.
        /// </summary>
        [JsonProperty("code")]
        public int StatusCode { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("data")]
        public T Data { get; set; }

        /// <summary>
        /// reasonCode and reason are separate JSON keys, and one reply may carry both with
        /// different values.
        /// </summary>
        [JsonProperty("reasonCode")]
        public string ReasonCode { get; set; }

        // Добавлено из-за ошибки 
        /// <example>
        /// {
        ///     "reasonCode": "BAD_REQUEST",
        ///     "data":
        ///     {
        ///         "operation":
        ///         {
        ///             "operationId": "81e5b17c-cd47-4bf6-a466-eacdb9c7637c",
        ///             "operationType": "REFUND",
        ///             "orderId": "YPAY-iiko-integration-292562979",
        ///             "amount": "10.00",
        ///             "status": "FAILURE",
        ///             "reason": null,
        ///             "params": null,
        ///             "externalOperationId": "93FC-6933072122-0000002442",
        ///             "created": "2025-05-29T19:07:57.887Z",
        ///             "updated": "2025-05-29T19:07:57.887Z"
        ///         }
        ///     },
        ///     "details":
        ///     {
        ///         "description": "Unable to process refund"
        ///     },
        ///     "code": 500,
        ///     "reason": "UNABLE_TO_PROCESS_REFUND",
        ///     "status": "FAIL"
        /// }
        /// </example>
        [JsonProperty("details")]
        public Details Details { get; set; }

        // Добавлено из-за ошибки 
        /// <example>
        /// {
        ///     "code":400,
        ///     "reason":"WRONG_REFUND_AMOUNT",
        ///     "status":"FAIL"
        /// }
        /// </example>
        [JsonProperty("reason")]
        public string Reason { get; set; }
    }
}
