/*
 * Payment states; declaration order fixes their underlying numbers 0 to 7.
 */
namespace ZallaTix.Sdk.Enums
{
    public enum PaymentStatus
    {
        AUTHORIZED,
        CONFIRMED,
        CAPTURED,
        PENDING,
        VOIDED,
        FAILED,
        PARTIALLY_REFUNDED,
        REFUNDED,
    }
}
