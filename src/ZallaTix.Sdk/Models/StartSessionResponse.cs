using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ZallaTix.Sdk.Models
{
    /// <summary>
    /// Модель ответа на создание сессии
    /// </summary>
    public class StartSessionResponse
    {
        /// <summary>
        /// Nullable, so it stays null when quickpayId is missing; a value that is not a GUID fails
        /// deserialization.
        /// </summary>
        [JsonProperty("quickpayId")]
        public Guid? QuickpayId { get; set; }

        /// <summary>
        /// Null, not an empty list, when the reply has no loyalty key.
        /// </summary>
        [JsonProperty("loyalty")]
        public List<LoyaltyData> Loyalty { get; set; }

		/// <summary>
		///     Для прошивки постоянных QR-кодов на физической
		///     доставке, также может использоваться при отправке данных через Call Center API в событии START_SESSION.
		/// </summary>
		[JsonProperty("merchantPayload")]
        public string MerchantPayload { get; set; }
    }

    public class LoyaltyData
    {
        [JsonProperty("loyaltyIds")]
        public List<string> LoyaltyIds { get; set; }        
    }
}
