using Newtonsoft.Json;
using System;

namespace ZallaTix.Sdk.Models.YandexV1Models
{
    /// <summary>
    /// Reads the snake_case key quickpay_id, while StartSessionResponse reads quickpayId.
    /// QuickpayId is null when the key is absent, and a value that is not a GUID fails
    /// deserialization.
    /// </summary>
    internal class StartSessionV1Response : ApiV1Response
    {
        /// <summary>
        /// QuickPay-сессии. GUID, который можно использовать в следующих вызовах.
        /// </summary>
        /// <example>c8daceeb-e313-4a3e-a04b-d885ff1d26d8</example>
        [JsonProperty("quickpay_id")]
        public Guid? QuickpayId { get; set; }

        /// <summary>
        /// Для прошивки постоянных QR-кодов на физической
        /// доставке, также может использоваться при отправке данных через Call Center API в событии START_SESSION.
        /// </summary>
        [JsonProperty("merchant_payload")]
        public string MerchantPayload { get; set; }
    }
}
