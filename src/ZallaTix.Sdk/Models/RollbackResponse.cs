namespace ZallaTix.Sdk.Models
{
    /// <summary>
    /// Ответ по откату транзакции
    /// </summary>
    public class RollbackResponse
    {
        /// <summary>
        /// Ответ по откату транзакции
        /// </summary>
        public RollbackResponse()
        {

        }
    }    
}
