/*
 * Code-behind for a configuration window. On activation it two-way binds five text boxes to the
 * view model's Server, SoftwareAuth, AuthorizationToken, BranchId and OrderPrefix values, and
 * wires the close and save buttons to the view model's commands. All these bindings are disposed
 * when the view deactivates. The view model is stored in a WPF dependency property.
 */
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Splat;
using System.Reactive.Disposables;
using System.Windows;
using ZallaTix.Sdk.Wpf.ViewModels;

namespace ZallaTix.Sdk.Wpf.Views
{
    /// <summary>
    /// Interaction logic for YQPayConfigurationView.xaml
    /// </summary>
    public partial class YQPayConfigurationView : IViewFor<YQPayConfigurationViewModel>
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            nameof(ViewModel), typeof(YQPayConfigurationViewModel), typeof(YQPayConfigurationView));

        public YQPayConfigurationView()
        {
            InitializeComponent();

            this.WhenActivated(disp =>
            {
                //text inputs
                this.Bind(ViewModel, vm => vm.Server, v => v.Server.Text).DisposeWith(disp);
                this.Bind(ViewModel, vm => vm.SoftwareAuth, v => v.SoftwareAuth.Text).DisposeWith(disp);
                this.Bind(ViewModel, vm => vm.AuthorizationToken, v => v.AuthorizationToken.Text).DisposeWith(disp);
                this.Bind(ViewModel, vm => vm.BranchId, v => v.BranchId.Text).DisposeWith(disp);
                this.Bind(ViewModel, vm => vm.OrderPrefix, v => v.OrderPrefix.Text).DisposeWith(disp);

                //command binders
                this.BindCommand(ViewModel, vm => vm.CloseCommand, v => v.CloseButton).DisposeWith(disp);
                this.BindCommand(ViewModel, vm => vm.SaveCommand, v => v.SaveButton).DisposeWith(disp);
            });

            // The theme is applied from a ResourceService registered in the Splat locator; if none
            // is registered, nothing is applied.
            Locator.Current?.GetService<ResourceService>()?.SetTheme(Resources);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // Assigning an object of any other type through the non-generic interface throws
            // InvalidCastException.
            set => ViewModel = (YQPayConfigurationViewModel)value;
        }

        public YQPayConfigurationViewModel ViewModel
        {
            get => (YQPayConfigurationViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }
    }
}
