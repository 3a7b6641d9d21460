/*
 * Waits for a barcode scan while a screen is shown. Each value from the dialog notify service's
 * BarcodeScanned stream goes to the scanValue callback, and then the hosting view closes. The
 * close command instead reports a PaymentActionFailedException through onError before closing, and
 * any exception that command throws is only logged. The scan and exception subscriptions are held
 * in a CompositeDisposable, so Dispose stops later scans from reaching the callback.
 */
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using Resto.Front.Api.Exceptions;
using Serilog;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace ZallaTix.Sdk.Wpf.ViewModels
{
    public partial class ScanHandlingViewModel : ReactiveObject, IRoutableViewModel, IDisposable
    {
        private readonly ILogger _logger;
        private readonly Action<Exception> _onError;
        private readonly Action<string> _scanValue;
        private readonly IDialogNotifyService _dialogNotifyService;

        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        public ScanHandlingViewModel(IDialogNotifyService dialogNotifyService, IScreen screen, ILogger logger, Action<string> scanValue, Action<Exception> onError)
        {
            _logger = logger;
            _scanValue = scanValue;
            _onError = onError;
            HostScreen = screen;
            _dialogNotifyService = dialogNotifyService;
            _dialogNotifyService.BarcodeScanned.Subscribe(OnScan).DisposeWith(_disposables);
            CloseCommand = ReactiveCommand.CreateFromObservable(CloseObservable);
            // Without this subscription, an exception from the command would reach ReactiveUI's
            // default exception handler; here it is only logged.
            CloseCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler).DisposeWith(_disposables);
        }

        private void CommandThrownExceptionsHandler(Exception ex)
        {
            _logger?.Error(ex, "[{view}] failed execute command", nameof(ScanHandlingViewModel));
        }

        private Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View?.Dispatcher;
        public string UrlPathSegment => nameof(ScanHandlingViewModel);
        public IScreen HostScreen { get; }

        public ReactiveCommand<Unit, Unit> CloseCommand { get; }

        /// <summary>
        /// If the callback throws, the error is logged and Close is skipped, so the view stays open
        /// for another scan.
        /// </summary>
        private void OnScan(string scanValue)
        {
            try
            {
                this._scanValue.Invoke(scanValue);
                Close();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Dispatcher?.Invoke does nothing when the host is not an AppRouterScreen or has no view.
        /// Exceptions raised while closing are logged and not passed back to the caller.
        /// </summary>
        private void Close()
        {
            try
            {
                Dispatcher?.Invoke(CloseView);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        private void CloseView() => (HostScreen as AppRouterScreen)?.View?.Close();

        /// <summary>
        /// The error is reported on a pool thread before the close is marshalled to the dispatcher,
        /// so onError must be safe to call off the UI thread.
        /// </summary>
        private IObservable<Unit> CloseObservable() => Observable.StartAsync(() => Task.Factory.StartNew(() =>
        {
            this._onError.Invoke(new PaymentActionFailedException("Обработка оплаты Yandex quick pay, была приостановлена", false));
            Close();
        }), RxApp.MainThreadScheduler);

        public void Dispose()
        {
            _disposables?.Dispose();
        }
    }
}
