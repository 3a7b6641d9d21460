using System;

namespace ZallaTix.Sdk.Models.Events
{
	/// <summary>
	/// Указывает на ошибку и соотвественно на пытку совершения транзакции.
	/// Т.е. получив хоть что-то после этого события можно вызывать некоторые методы.
	/// </summary>
	public class YandexQuickPayFailedPaymentEvent
	{
		/// <summary>
		/// Kept as a raw string and not parsed into the ReasonCode enum.
		/// </summary>
		public string FailedReasonCode { get; set; }
		public Guid OrderId { get; set; }
	}
}
