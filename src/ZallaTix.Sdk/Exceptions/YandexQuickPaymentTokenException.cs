/*
 * Defines the token error that the payment pipeline retries on, whether it is thrown directly or
 * attached to a failed transaction result.
 */
namespace ZallaTix.Sdk.Exceptions
{
    public class YandexQuickPaymentTokenException : Exception
    {
        public YandexQuickPaymentTokenException() : base()
        {
        }

        public YandexQuickPaymentTokenException(string message) : base(message)
        {
        }

        public YandexQuickPaymentTokenException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
