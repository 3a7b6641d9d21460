// Stand-in for the plug-in framework's IDialogService implementation: the view model's view in a modal window on the WPF dispatcher.
using System.Runtime.ExceptionServices;
using System.Reactive.Concurrency;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Autofac;
using Autofac.Core;
using Plugin.Sdk.Wpf.Enums;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using Splat;

namespace Plugin.Sdk.Wpf.Services;

public class DialogService : IDialogService
{
    private readonly ILifetimeScope _scope;

    static DialogService()
    {
        Locator.CurrentMutable.RegisterConstant(new ResourceService());
        Locator.CurrentMutable.RegisterConstant<IActivationForViewFetcher>(new FrameworkElementActivation());
        Locator.CurrentMutable.RegisterConstant<ICreatesObservableForProperty>(new DependencyPropertyObservation());
    }

    public DialogService(ILifetimeScope scope) => _scope = scope;

    public void ShowDialog<TViewModel>(ProcessAttachingType attachingType, string title, params Parameter[] parameters) where TViewModel : class
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is { HasShutdownStarted: false })
        {
            dispatcher.Invoke(() => Show<TViewModel>(title, parameters));
            return;
        }

        Exception error = null;
        var thread = new Thread(() =>
        {
            try
            {
                Show<TViewModel>(title, parameters);
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                Dispatcher.CurrentDispatcher.InvokeShutdown();
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        thread.Join();
        if (error != null)
        {
            ExceptionDispatchInfo.Capture(error).Throw();
        }
    }

    private void Show<TViewModel>(string title, Parameter[] parameters) where TViewModel : class
    {
        var mainThreadScheduler = RxApp.MainThreadScheduler;
        RxApp.MainThreadScheduler = new DispatcherScheduler(Dispatcher.CurrentDispatcher);
        try
        {
            var window = new Window
            {
                Title = title ?? string.Empty,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                Topmost = true
            };
            var notifyService = _scope.ResolveOptional<IDialogNotifyService>() as DialogNotifyService ?? new DialogNotifyService();
            HookBarcodeInput(window, notifyService);

            // the dialog's own scope disposes the view model and the view when the window has closed
            using var dialogScope = _scope.BeginLifetimeScope();
            var viewModel = dialogScope.Resolve<TViewModel>(parameters.Concat(new Parameter[]
            {
                new TypedParameter(typeof(IScreen), new AppRouterScreen(window)),
                new TypedParameter(typeof(IDialogNotifyService), notifyService)
            }));
            var view = dialogScope.Resolve<IViewFor<TViewModel>>();
            view.ViewModel = viewModel;
            window.Content = view;
            window.ShowDialog();
        }
        finally
        {
            RxApp.MainThreadScheduler = mainThreadScheduler;
        }
    }

    private static void HookBarcodeInput(Window window, DialogNotifyService notifyService)
    {
        var input = new StringBuilder();
        window.PreviewTextInput += (_, e) => input.Append(e.Text.Trim('\r', '\n'));
        window.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter || input.Length == 0)
            {
                return;
            }

            var barcode = input.ToString();
            input.Clear();
            notifyService.OnBarcodeScanned(barcode);
        };
    }
}
