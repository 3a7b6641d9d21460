using Newtonsoft.Json;
using System.Collections.Generic;
using ZallaTix.Sdk.Models.YandexModels;

namespace ZallaTix.Sdk.Models
{
	/// <summary>
	/// Ответ на запрос статуса заказа
	/// </summary>
	public class StatusResponse
    {
        /// <summary>
        /// Информация по заказу, также в блокировке могут приходить данные аккаунта клиента.
        /// <param name="Order"/> может множество разными полями, которые добавляются по необходимости клиенту.
        /// </summary>
        [JsonProperty("order")]
        public Order Order { get; set; }

		/// <summary>
		/// Операции, проведённые для заказа, например, только холд для предавторизации, и холд и списание для обычного списания.
		/// </summary>
        [JsonProperty("operations")]
        public ICollection<Operation> Operations { get; set; }

        /// <summary>
        /// Информация по доставке только для пилотных проектов отправки такси в начале жизненного цикла заказа. 
        /// Обычный мерчант может проигнорировать это поле.
        /// </summary>
        [JsonProperty("delivery")]
        public object Delivery { get; set; }
    }
}
