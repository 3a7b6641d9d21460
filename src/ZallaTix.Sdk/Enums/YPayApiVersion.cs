/*
 * Two API versions; CashRegister is 0 and therefore the default.
 */
namespace ZallaTix.Sdk.Enums
{
    public enum YPayApiVersion
    {
        CashRegister,

        V1,
    }
}
