using Newtonsoft.Json;
using System;
using ZallaTix.Sdk.Enums;

namespace ZallaTix.Sdk.Models
{
    /// <summary>
    /// Транзакция с яндексом.
    /// Помогает отслеживать состояние оплаты по QR
    /// </summary>
    public class YandexTransaction
    {
        /// <summary>
        /// Mutable state of one QR payment. When it is saved as JSON, PendingRefund is skipped, so
        /// a restored copy has it null.
        /// </summary>
        public string TransactionId { get; set; }
        public YandexTransactionStatus Status { get; set; }
        public Exception Exception { get; set; }
        public string Message { get; set; }
        public string ReasonCode { get; set; }
        public Guid OrderId { get; set; }
        public decimal Sum { get; set; }
        public int RetryCount { get; set; }
        public string PaymentToken { get; set; }
        public string QuickpayId { get; set; }
        public string PosId { get; set; }
        public string CashierId { get; set; }

		/// <summary>
		///		Хранит данные об отложенном возврате
		///		После оплаты, но до получения операции оплаты, мы кеширует данные по отложенному возврату
		///		После получения операции мы отправляем возврат и удаляем отменяем возврат
		/// </summary>
		[JsonIgnore]
        public PendingRefund PendingRefund { get; set; }
    }
}
