/*
 * Distinguishes authorization operations from refund operations.
 */
namespace ZallaTix.Sdk.Enums
{
    public enum OperationType
    {
        AUTHORIZE,
        REFUND,
    }
}
