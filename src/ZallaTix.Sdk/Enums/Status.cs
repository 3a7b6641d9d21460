namespace ZallaTix.Sdk.Enums
{
    /// <summary> Статус операции
    /// </summary>
    public enum Status
    {
        /// <summary>
        /// SUCCESS is 0, the default value, so an unset Status reads as success.
        /// </summary>
        SUCCESS,
        FAIL,
        PENDING,
    }
}
