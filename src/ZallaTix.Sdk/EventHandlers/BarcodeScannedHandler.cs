/*
 * Listens for barcode scans made while an order is being edited and passes the scanned value to
 * the payment service to start a session for that order. The constructor subscribes once and keeps
 * the subscription in a composite disposable, which Dispose releases. The handler returns
 * StartSession's result, or false when the configuration flag is set or the call throws.
 */
using System.Reactive.Disposables;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;
using ZallaTix.Sdk.Interfaces;
using ZallaTix.Sdk.Models;

namespace ZallaTix.Sdk.EventHandlers;

[PrecreationAttribute]
public sealed class BarcodeScannedHandler : IEventsHandler, IDisposable
{
    private readonly INotificationService _notificationService;
    private readonly IYPayService _ypayService;
    private readonly ILogger _logger;
    private readonly Func<YPayConfiguration> _configurationFactory;

    /// <summary>
    /// The factory is called on every read, so a changed configuration applies to the next scan
    /// without rebuilding the handler.
    /// </summary>
    private YPayConfiguration Configuration => _configurationFactory();
    private readonly CompositeDisposable _subscription = new();

    public BarcodeScannedHandler(INotificationService notificationService, IYPayService ypayService, ILogger logger,
        Func<YPayConfiguration> configurationFactory)
    {
        _notificationService = notificationService;
        _ypayService = ypayService;
        _logger = logger;
        _configurationFactory = configurationFactory;

        // Subscribing here makes the handler active as soon as it is constructed, and it stays
        // active until Dispose runs.
        _notificationService.OrderEditBarcodeScanned
            .Subscribe(OnBarcodeScanned).DisposeWith(_subscription);
    }

    private bool OnBarcodeScanned((string ScanValue, IOrder Order, IOperationService OperationService, Resto.Front.Api.UI.IViewManager ViewManager) arg)
    {
        // The flag is checked before logging, so scans are not logged while it is set.
        if (Configuration.CpqrDisabled)
            return false;
        _logger.Information("[ZallaTixSdk] Iiko barcode scanned: {ScanValue}", arg.ScanValue);
        try
        {
            return _ypayService.StartSession(arg.Order, arg.ScanValue, arg.OperationService, showNotificationBeforeAddPayment: true,
                tryCheckin: true);
        }
        catch (Exception e)
        {
            // Logging the exception and returning false keeps it from escaping into the scan
            // notification stream.
            _logger?.Error(e, e.Message);
            return false;
        }
    }

    public void Dispose()
    {
        _subscription?.Dispose();
        GC.SuppressFinalize(this);
    }
}
