using ZallaTix.Sdk.Models;

namespace ZallaTix.Sdk.Interfaces
{
    public interface IYPayViewService
    {
        void ShowPaymentConfirmView();

        /// <summary>
        /// The result goes through TransformerProcessor.Process to become a payment token.
        /// </summary>
        string ShowScanRequestHandlingView();

        YPayConfiguration ShowConfigurationView(YPayConfiguration configuration = null);

        YPayConfiguration ShowScannerConfiguration(YPayConfiguration configuration = null);
    }
}
