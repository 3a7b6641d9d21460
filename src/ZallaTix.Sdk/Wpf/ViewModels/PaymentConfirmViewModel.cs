/*
 * Backs a payment confirmation screen with two commands, each of which closes the hosting router
 * view. Cancel also reports a CancellationOperationException through the onError callback, which
 * lets the caller tell a cancel from a confirm. Each command runs its work on a pool task, which
 * hands the close back to the view's dispatcher. Dispose releases both commands.
 */
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using ZallaTix.Sdk.Exceptions;

namespace ZallaTix.Sdk.Wpf.ViewModels
{
	public class PaymentConfirmViewModel : ReactiveObject, IRoutableViewModel, IDisposable
	{
		private readonly Action<Exception> _onError;
		public string UrlPathSegment => nameof(PaymentConfirmViewModel);
		public IScreen HostScreen { get; }

		/// <summary>
		/// The dispatcher comes from the window owned by the host screen, and it is only found when
		/// the host is an AppRouterScreen.
		/// </summary>
		private Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View.Dispatcher;

		public ReactiveCommand<Unit, Unit> CancelCommand { get; }
		public ReactiveCommand<Unit, Unit> ConfirmCommand { get; }

		private readonly CompositeDisposable _disposables = new CompositeDisposable();

		public PaymentConfirmViewModel(IScreen screen, Action<Exception> onError)
		{
			HostScreen = screen;
			_onError = onError;
			CancelCommand = ReactiveCommand.CreateFromObservable(Cancel).DisposeWith(_disposables);
			ConfirmCommand = ReactiveCommand.CreateFromObservable(Confirm).DisposeWith(_disposables);
		}

		/// <summary>
		/// Task.Factory.StartNew runs on a pool thread, so closing must go through
		/// Dispatcher.Invoke, which blocks until CloseView finishes on the UI thread. The command's
		/// result is observed on RxApp.MainThreadScheduler.
		/// </summary>
		private IObservable<Unit> Confirm() => Observable.StartAsync(() => Task.Factory.StartNew(() =>
		{
			Dispatcher.Invoke(CloseView);
		}), RxApp.MainThreadScheduler);

        private IObservable<Unit> Cancel() => Observable.StartAsync(() => Task.Factory.StartNew(() =>
        {
            Dispatcher.Invoke(CancelView);
        }), RxApp.MainThreadScheduler);

		public void Dispose()
		{
			_disposables?.Dispose();
		}

		private void CloseView() => (HostScreen as AppRouterScreen)?.View?.Close();
        private void CancelView()
        {
            // The error callback runs before the window closes, so the caller learns of the
            // cancellation first.
            _onError.Invoke(new CancellationOperationException("PaymentConfirmViewModel User select Cancel button"));
            (HostScreen as AppRouterScreen)?.View?.Close();
        }
    }
}
