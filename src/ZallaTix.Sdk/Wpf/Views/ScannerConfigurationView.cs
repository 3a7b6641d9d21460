/*
 * Hosts the scanner setup panel. It lists scanners for selection, shows a test QR code, a wait
 * time and a status panel, and wires the close, save, scanner-check and scanner-info buttons to
 * commands on a ScannerConfigurationViewModel. Data flows from the view model into the controls,
 * except for the selected scanner, which is bound both ways. Every binding is created on
 * activation and disposed on deactivation.
 */
using ReactiveUI;
using System.Reactive;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using ZallaTix.Sdk.Wpf.ViewModels;

namespace ZallaTix.Sdk.Wpf.Views
{
    public partial class ScannerConfigurationView : UserControl, IViewFor<ScannerConfigurationViewModel>
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(ScannerConfigurationViewModel), typeof(ScannerConfigurationView));

        public ScannerConfigurationView()
        {
            InitializeComponent();

            this.WhenActivated(disp =>
            {
                this.BindCommand(ViewModel, vm => vm.CloseCommand, v => v.CloseButton)
                    .DisposeWith(disp);

                this.BindCommand(ViewModel, vm => vm.SaveCommand, v => v.SaveButton)
                    .DisposeWith(disp);

                this.BindCommand(ViewModel, x => x.CheckScannerCommand, x => x.CheckScannerButton)
                    .DisposeWith(disp);

                this.BindCommand(ViewModel, x => x.ShowScannerInfoCommand, x => x.CheckScannerInfoButton)
                    .DisposeWith(disp);

                // The value is inverted, so the scanner list is disabled while IsCheckingScanner
                // is true and enabled otherwise.
                this.OneWayBind(ViewModel, vm => vm.IsCheckingScanner, v => v.ScannerComboBox.IsEnabled, checking => !checking)
                    .DisposeWith(disp);

                // Formats the wait time with a seconds suffix, so a value of 5 is shown as "5
                // сек.".
                this.OneWayBind(ViewModel, vm => vm.ScanWaitingSeconds, v => v.ScanWaitingTextBlock.Text, seconds =>
                    $"{seconds} сек.")
                    .DisposeWith(disp);

                this.OneWayBind(ViewModel, vm => vm.TestQrCode, v => v.QrCodeImage.Source)
                    .DisposeWith(disp);

                this.OneWayBind(ViewModel, vm => vm.ScannerStatusState, v => v.StatusPanel.State)
                    .DisposeWith(disp);

                this.OneWayBind(ViewModel, vm => vm.ScannerStatusMessage, v => v.StatusPanel.Text)
                    .DisposeWith(disp);

                // Uses Collapsed rather than Hidden, so when IsScanTestVisible is false, ScanGrid
                // also gives up its layout space.
                this.OneWayBind(ViewModel, vm => vm.IsScanTestVisible, v => v.ScanGrid.Visibility,
                    visible => visible ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disp);

                this.OneWayBind(ViewModel, vm => vm.Scanners, v => v.ScannerComboBox.ItemsSource)
                    .DisposeWith(disp);

                // Two-way binding: picking an item in ScannerComboBox writes it to
                // SelectedScanner, and changes to SelectedScanner move the combo box selection.
                this.Bind(ViewModel, vm => vm.SelectedScanner, v => v.ScannerComboBox.SelectedItem)
                    .DisposeWith(disp);
            });
        }

        public ScannerConfigurationViewModel ViewModel
        {
            get => (ScannerConfigurationViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (ScannerConfigurationViewModel)value;
        }
    }
}
