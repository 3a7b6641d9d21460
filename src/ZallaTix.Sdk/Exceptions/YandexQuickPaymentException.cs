/*
 * Defines a quick-payment failure exception that can carry the payment reason code alongside the
 * message.
 */
namespace ZallaTix.Sdk.Exceptions
{
    public class YandexQuickPaymentException : Exception
    {
        /// <summary>
        /// Only the constructors whose first argument is a reason code set this property; it is
        /// null after the others.
        /// </summary>
        public string? FailedReasonCode { get; }
        public YandexQuickPaymentException() : base()
        {
        }

        public YandexQuickPaymentException(string message) : base(message)
        {
        }

        public YandexQuickPaymentException(string message, Exception inner) : base(message, inner)
        {
        }     
        
        /// <summary>
        /// With two strings, the first one is the reason code and the second is the message, so
        /// swapping them silently mislabels both.
        /// </summary>
        public YandexQuickPaymentException(string? failedReasonCode, string message) : base(message)
        {
            FailedReasonCode = failedReasonCode;
        }

        public YandexQuickPaymentException(string? failedReasonCode, string message, Exception inner) : base(message, inner)
        {
            FailedReasonCode = failedReasonCode;
        }
    }
}
