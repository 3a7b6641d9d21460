/*
 * Hosts a payment confirmation panel whose confirm and cancel buttons run commands on a
 * PaymentConfirmViewModel. The view model is held in a dependency property, and the command
 * bindings exist only while the view is active.
 */
using ReactiveUI;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using ZallaTix.Sdk.Wpf.ViewModels;

namespace ZallaTix.Sdk.Wpf.Views
{
    public partial class PaymentConfirmView : UserControl, IViewFor<PaymentConfirmViewModel>
    {
        /// <summary>
        /// Backing store for ViewModel, registered without metadata, so its default value is null.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(PaymentConfirmViewModel), typeof(PaymentConfirmView));

        public PaymentConfirmView()
        {
            InitializeComponent();

            // Each binding is added to disp, so deactivation releases it and a later activation
            // binds afresh rather than adding to old bindings.
            this.WhenActivated(disp =>
            {
                this.BindCommand(ViewModel, vm => vm.ConfirmCommand, v => v.ConfirmButton)
                    .DisposeWith(disp);

                this.BindCommand(ViewModel, vm => vm.CancelCommand, v => v.CancelButton)
                    .DisposeWith(disp);
            });
        }

        public PaymentConfirmViewModel ViewModel
        {
            get => (PaymentConfirmViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // Assigning an object of any other type makes this cast throw InvalidCastException,
            // while null passes through.
            set => ViewModel = (PaymentConfirmViewModel)value;
        }
    }
}
