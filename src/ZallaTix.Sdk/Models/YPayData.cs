using Newtonsoft.Json;
using Plugin.Sdk.Extensions;
using System;

namespace ZallaTix.Sdk.Models
{
    /// <summary>
    /// Данные получаемые плагином с различных провайдеров YandexQR
    /// </summary>
    public class YPayData
    {
        /// <summary>
        /// GUID заказа
        /// </summary>
        [JsonProperty("order_id")]
        public Guid OrderId { get; set; }

        /// <summary>
        /// QR код из провайдера
        /// </summary>
        [JsonProperty("sale_token")]
        public string CpqrPayload { get; set; }

        /// <summary>
        /// Выгружать уведомление до оплаты
        /// </summary>
        /// <value><c>true</c> if is show notification before add payment; otherwise, <c>false</c>.</value>
        [JsonProperty("is_show_notification_before_add_payment")]
        public bool IsShowNotificationBeforeAddPayment { get; set; }

        /// <summary>
        /// Провести оплату автоматически
        /// </summary>
        [JsonProperty("is_add_payment_automatically")]
        public bool IsAddPaymentAutomatically { get; set; }

        /// <summary>
        /// Gives a compact one-line form. CpqrPayload is read from the sale_token key, so a payload
        /// sent under any other key is lost.
        /// </summary>
        public override string ToString()
        {
            return this.ToJson(Formatting.None);
        }
    }
}
