// Stand-in for the plug-in framework's IDialogNotifyService implementation: passes on barcodes that the dialog window reads.
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Plugin.Sdk.Wpf.Interfaces;

namespace Plugin.Sdk.Wpf.Services;

public class DialogNotifyService : IDialogNotifyService
{
    private readonly Subject<string> _barcodeScanned = new();

    public IObservable<string> BarcodeScanned => _barcodeScanned.AsObservable();

    public void OnBarcodeScanned(string barcode) => _barcodeScanned.OnNext(barcode);
}
