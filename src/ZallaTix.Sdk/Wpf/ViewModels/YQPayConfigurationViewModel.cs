using Newtonsoft.Json;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using ZallaTix.Sdk.Models;

namespace ZallaTix.Sdk.Wpf.ViewModels
{
    public class YQPayConfigurationViewModel : ReactiveObject, IRoutableViewModel, IDisposable
    {
        private readonly Action<Exception> _onError;
        private readonly Action<YPayConfiguration> _configurationHandle;
        private readonly YPayConfiguration _configuration;
        private string _server;
        private string _softwareAuth;
        private string _authorizationToken;
        private string _branchId;
        private string _orderPrefix;

        public string UrlPathSegment => nameof(YQPayConfigurationViewModel);
        public IScreen HostScreen { get; }

        private Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View.Dispatcher;

        public ReactiveCommand<Unit, Unit> SaveCommand { get; }
        public ReactiveCommand<Unit, Unit> CloseCommand { get; }

        public string Server { get => _server; set => this.RaiseAndSetIfChanged(ref _server, value); }
        public string SoftwareAuth { get => _softwareAuth; set => this.RaiseAndSetIfChanged(ref _softwareAuth, value); }
        public string AuthorizationToken { get => _authorizationToken; set => this.RaiseAndSetIfChanged(ref _authorizationToken, value); }
        public string BranchId { get => _branchId; set => this.RaiseAndSetIfChanged(ref _branchId, value); }
        public string OrderPrefix { get => _orderPrefix; set => this.RaiseAndSetIfChanged(ref _orderPrefix, value); }

        private readonly CompositeDisposable _disposables = new CompositeDisposable();

        public YQPayConfigurationViewModel(IScreen screen, Action<Exception> onError, Action<YPayConfiguration> configurationHandle,
                                           YPayConfiguration configuration)
        {
            HostScreen = screen;
            _onError = onError;
            _configurationHandle = configurationHandle;
            _configuration = configuration ?? new YPayConfiguration();
            _server = _configuration.Server;
            _softwareAuth = _configuration.SoftwareAuthorization;
            _authorizationToken = _configuration.AuthorizationToken;
            _branchId = _configuration.BranchId;
            _orderPrefix = _configuration.OrderPrefix;
            SaveCommand = ReactiveCommand.CreateFromObservable(Save).DisposeWith(_disposables);
            CloseCommand = ReactiveCommand.CreateFromObservable(Close).DisposeWith(_disposables);
            SaveCommand.ThrownExceptions.Merge(CloseCommand.ThrownExceptions)
                       .Subscribe(CommandThrownExceptionsHandler).DisposeWith(_disposables);
        }

        private IObservable<Unit> Save() => Observable.StartAsync(() => Task.Factory.StartNew(() =>
        {
            var configuration = JsonConvert.DeserializeObject<YPayConfiguration>(JsonConvert.SerializeObject(_configuration));
            configuration.Server = Server;
            configuration.SoftwareAuthorization = SoftwareAuth;
            configuration.AuthorizationToken = AuthorizationToken;
            configuration.BranchId = BranchId;
            configuration.OrderPrefix = OrderPrefix;
            _configurationHandle.Invoke(configuration);
            Dispatcher.Invoke(CloseView);
        }), RxApp.MainThreadScheduler);

        private IObservable<Unit> Close() => Observable.StartAsync(() => Task.Factory.StartNew(() =>
        {
            Dispatcher.Invoke(CloseView);
        }), RxApp.MainThreadScheduler);

        private void CommandThrownExceptionsHandler(Exception ex)
        {
            _onError.Invoke(ex);
            Dispatcher?.Invoke(CloseView);
        }

        public void Dispose()
        {
            _disposables?.Dispose();
        }

        private void CloseView() => (HostScreen as AppRouterScreen)?.View?.Close();
    }
}
