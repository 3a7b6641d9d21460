/*
 * Opens payment dialogs through the injected dialog service and turns their callback-style results
 * into return values or exceptions. Each method defines local callbacks that capture an error and,
 * where needed, a result. It passes them by name to a newly created view model. After ShowDialog
 * returns, it checks what was captured and rethrows any reported error to the caller.
 */
#region Using Directives

using System;
using Autofac;
using Plugin.Sdk.Wpf.Enums;
using Plugin.Sdk.Wpf.Interfaces;
using Serilog;
using ZallaTix.Sdk.Interfaces;
using ZallaTix.Sdk.Models;
using ZallaTix.Sdk.Wpf.ViewModels;

#endregion

namespace ZallaTix.Sdk.Services
{
	public class YPayViewService : IYPayViewService
	{
		private readonly IDialogService _dialogService;
		private readonly ILogger _logger;

		public YPayViewService(IDialogService dialogService, ILogger logger)
		{
			_dialogService = dialogService;
			_logger = logger;
		}

		public void ShowPaymentConfirmView()
		{
			Exception exception = null;

			void OnError(Exception ex)
			{
				exception = ex;
			}

			// Autofac binds a NamedParameter by constructor argument name, so "onError" must match
			// the view model's parameter name exactly.
			_dialogService.ShowDialog<PaymentConfirmViewModel>(ProcessAttachingType.CreateNew, null,
				new NamedParameter("onError", (Action<Exception>) OnError));

			if (exception != null)
			{
				throw exception;
			}
		}

		public string ShowScanRequestHandlingView()
		{
			Exception exception = null;

			void OnError(Exception ex)
			{
				exception = ex;
			}

			string scanValue = null;
			void Message(String message) => scanValue = message;

			// The scan view below opens only if this first dialog reported no error.
			_dialogService.ShowDialog<ScanRequestHandlingViewModel>(ProcessAttachingType.CreateNew, null,
				new NamedParameter("onError", (Action<Exception>) OnError));

			if (exception != null)
			{
				throw exception;
			}

			// The result arrives through Message under the name "scanValue", so renaming that
			// local also changes the argument name the view model must accept.
			_dialogService.ShowDialog<ScanHandlingViewModel>(ProcessAttachingType.CreateNew, null,
				new NamedParameter("onError", (Action<Exception>) OnError),
				new NamedParameter(nameof(scanValue), (Action<string>) Message));

			// Returns null if the dialog closed without calling Message.
			if (exception == null)
			{
				return scanValue;
			}

			throw exception;
		}

		public YPayConfiguration ShowConfigurationView(YPayConfiguration configuration = null)
		{
			Exception exception = null;

			void OnError(Exception ex)
			{
				exception = ex;
			}

			YPayConfiguration config = null;
			void Configurate(YPayConfiguration conf) => config = conf;

			// The incoming configuration, possibly null, is passed through as is. The returned
			// config stays null unless the dialog calls configurationHandle.
			_dialogService.ShowDialog<YQPayConfigurationViewModel>(ProcessAttachingType.CreateNew, null,
																   new NamedParameter("onError", (Action<Exception>) OnError),
																   new NamedParameter("configurationHandle", (Action<YPayConfiguration>) Configurate),
																   new NamedParameter(nameof(configuration), configuration));

			if (exception == null)
			{
				return config;
			}

			throw exception;
		}

		public YPayConfiguration ShowScannerConfiguration(YPayConfiguration configuration = null)
		{
			Exception exception = null;

			void OnError(Exception ex)
			{
				exception = ex;
			}

			YPayConfiguration config = null;
			void Configurate(YPayConfiguration conf) => config = conf;

			// Same contract as ShowConfigurationView, but it opens the scanner configuration view
			// model.
			_dialogService.ShowDialog<ScannerConfigurationViewModel>(ProcessAttachingType.CreateNew, null,
																	 new NamedParameter("onError", (Action<Exception>) OnError),
																	 new NamedParameter("configurationHandle", (Action<YPayConfiguration>) Configurate),
																	 new NamedParameter(nameof(configuration), configuration));

			if (exception == null)
			{
				return config;
			}

			throw exception;
		}
	}
}
