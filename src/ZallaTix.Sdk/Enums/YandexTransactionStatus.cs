/*
 * Transaction states; New is 0, so an unset value reads as New.
 */
namespace ZallaTix.Sdk.Enums
{
    public enum YandexTransactionStatus
    {
        New,
        Create,
        Processing,
        Completed,
        Rollback,
        Failed,
        FailedPaymentToken,
    }
}
