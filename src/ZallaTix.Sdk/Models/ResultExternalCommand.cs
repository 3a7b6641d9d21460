namespace ZallaTix.Sdk.Models
{
    /// <summary>
    /// Результат отправление комманд в яндекс
    /// </summary>
    public class ResultExternalCommand
    {
        /// <summary>
        /// Удачный результат
        /// </summary>
        public bool IsSuccess { get; set; }
        /// <summary>
        /// Сообщение об ошибке
        /// </summary>
        public string ErrorMessage { get; set; }
    }    
}
