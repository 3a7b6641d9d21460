/*
 * Hosts a panel for a scan request, where one button runs ScanCheckInCommand and another runs
 * CancelCommand on a ScanRequestHandlingViewModel. Both bindings are created when the view
 * activates and are removed when it deactivates.
 */
using ReactiveUI;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using ZallaTix.Sdk.Wpf.ViewModels;

namespace ZallaTix.Sdk.Wpf.Views
{
    public partial class ScanRequestHandlingView : UserControl, IViewFor<ScanRequestHandlingViewModel>
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(ScanRequestHandlingViewModel), typeof(ScanRequestHandlingView));

        public ScanRequestHandlingView()
        {
            InitializeComponent();

            // Each binding is added to disp, so deactivating the view releases it before the next
            // activation binds again.
            this.WhenActivated(disp =>
            {
                this.BindCommand(ViewModel, x => x.ScanCheckInCommand, x => x.ScanButton)
                    .DisposeWith(disp);

                this.BindCommand(ViewModel, x => x.CancelCommand, x => x.CancelButton)
                    .DisposeWith(disp);
            });
        }

        public ScanRequestHandlingViewModel ViewModel
        {
            get => (ScanRequestHandlingViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // Assigning an object of another type throws InvalidCastException here.
            set => ViewModel = (ScanRequestHandlingViewModel)value;
        }
    }
}
