/*
 * Hosts a scan-handling panel whose single close button runs CloseCommand on a
 * ScanHandlingViewModel. The view model is held in a dependency property, so it can be assigned
 * like any other WPF property.
 */
using ReactiveUI;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using ZallaTix.Sdk.Wpf.ViewModels;

namespace ZallaTix.Sdk.Wpf.Views
{
    public partial class ScanHandlingView : UserControl, IViewFor<ScanHandlingViewModel>
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(ScanHandlingViewModel), typeof(ScanHandlingView));

        public ScanHandlingView()
        {
            InitializeComponent();

            // The close binding lasts only from activation to deactivation, because it is disposed
            // along with disp.
            this.WhenActivated(disp =>
            {
                this.BindCommand(ViewModel, vm => vm.CloseCommand, v => v.CloseButton)
                    .DisposeWith(disp);
            });
        }

        public ScanHandlingViewModel ViewModel
        {
            get => (ScanHandlingViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // A value that is not a ScanHandlingViewModel makes this cast throw.
            set => ViewModel = (ScanHandlingViewModel)value;
        }
    }
}
