// Stand-in for Plugin.Sdk.Wpf.Interfaces.IDialogNotifyService of the plug-in framework's WPF part: barcodes read while a dialog is open.
namespace Plugin.Sdk.Wpf.Interfaces;

public interface IDialogNotifyService
{
    IObservable<string> BarcodeScanned { get; }
}
