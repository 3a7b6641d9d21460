using ReactiveUI;
using System;
using System.Reactive;

namespace ZallaTix.Sdk.Wpf.ViewModels
{
	/// <summary>
	/// Asks the cashier to scan the guest's code: scan goes on to the scan dialog, cancel stops the payment.
	/// It works as the payment confirmation does, with the scan button as its confirm button.
	/// </summary>
	public class ScanRequestHandlingViewModel : PaymentConfirmViewModel
	{
		public ScanRequestHandlingViewModel(IScreen screen, Action<Exception> onError) : base(screen, onError)
		{
		}

		public ReactiveCommand<Unit, Unit> ScanCheckInCommand => ConfirmCommand;
	}
}
