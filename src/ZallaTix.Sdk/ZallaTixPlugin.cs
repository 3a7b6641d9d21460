/*
 * Starts and stops the plug-in inside iikoFront. The constructor reads the JSON settings beside
 * the assembly and sets the global Serilog logger. It builds a Ninject kernel only to get the HTTP
 * client factory, then an Autofac container holding front services, caches, dialogs and a Func
 * that returns the current settings. It then creates the [Precreation] classes, registers the
 * payment processor, starts the payment service and the refund worker, and adds two menu buttons.
 * Dispose releases everything collected in _disposables and flushes the log.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reactive.Disposables;
using Autofac;
using Clients.General.HttpClient.Interfaces;
using LazyCache;
using Newtonsoft.Json;
using Ninject;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models.CacheOptions;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.Services;
using Resto.Front.Api;
using Serilog;
using ZallaTix.Sdk.DependencyInjection.Ninject;
using ZallaTix.Sdk.Interfaces;
using ZallaTix.Sdk.Models;
using ZallaTix.Sdk.Processors;
using ZallaTix.Sdk.Workers;

namespace ZallaTix.Sdk
{
    /// <summary>
    /// The class iikoFront creates when it loads the plug-in: builds the container, creates the
    /// [Precreation] classes, registers the payment system and the external operations; disposed on unload.
    /// </summary>
    public sealed class ZallaTixPlugin : IFrontPlugin
    {
        /// <summary>
        /// The file must exist next to the assembly before the constructor runs, because reading it
        /// is the first step and a missing file throws out of the constructor.
        /// </summary>
        public const string ConfigurationFileName = "ZallaTix.Sdk.settings.json";

        private static readonly string Folder = Path.GetDirectoryName(typeof(ZallaTixPlugin).Assembly.Location);
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        private readonly IContainer _container;
        /// <summary>
        /// This field is not readonly because SaveConfiguration replaces it. The Func registered in
        /// the container reads it on every call, so services see new settings without a rebuild.
        /// </summary>
        private YPayConfiguration _configuration;

        public ZallaTixPlugin()
        {
            _configuration = JsonConvert.DeserializeObject<YPayConfiguration>(
                File.ReadAllText(Path.Combine(Folder, ConfigurationFileName)));

            var logger = new LoggerConfiguration().MinimumLevel.Debug()
                .WriteTo.File(Path.Combine(Folder, "logs", "ZallaTix.Sdk-.log"), rollingInterval: RollingInterval.Day)
                .CreateLogger();
            // The logger is set globally so code using the static Log writes to the same daily
            // file; Dispose closes and flushes it.
            Log.Logger = logger;

            // The kernel is used only to produce IGenericHttpClient.Factory. It is added to
            // _disposables first, so it is released before the container on unload.
            var kernel = new StandardKernel(new NinjectHttpClientModule()).DisposeWith(_disposables);

            var builder = new ContainerBuilder();
            builder.RegisterModule<DependencyInjection.Autofac.ZallaTixModules>();
            builder.RegisterInstance(PluginContext.Operations).As<IOperationService>().ExternallyOwned();
            builder.RegisterInstance(PluginContext.Notifications).As<INotificationService>().ExternallyOwned();
            // The credentials are read once here, so every service gets the same object for the
            // plug-in's lifetime.
            builder.RegisterInstance(PluginContext.Operations.GetCredentials()).ExternallyOwned();
            builder.RegisterInstance(logger).As<ILogger>();
            builder.RegisterInstance(new CachingService()).As<IAppCache>();
            builder.RegisterType<ExternalDataService>().As<IExternalDataService>().SingleInstance();
            builder.RegisterInstance(new LocalCacheService(new LocalCacheOptions { Folder = Path.Combine(Folder, "cache") }))
                .As<ILocalCacheService>();
            builder.RegisterType<DialogService>().As<IDialogService>().SingleInstance();
            builder.RegisterType<DialogNotifyService>().As<IDialogNotifyService>().SingleInstance();
            builder.RegisterInstance<Func<YPayConfiguration>>(() => _configuration);
            builder.RegisterInstance(kernel.Get<IGenericHttpClient.Factory>());
            // Only classes that carry [Precreation] themselves, not through a base class, are
            // registered, each as a single instance keyed by the attribute type.
            builder.RegisterAssemblyTypes(typeof(ZallaTixPlugin).Assembly)
                .Where(type => type.IsDefined(typeof(PrecreationAttribute), false))
                .AsSelf().Keyed<object>(typeof(PrecreationAttribute)).SingleInstance();
            _container = builder.Build().DisposeWith(_disposables);

            // Resolving the keyed list builds all those classes now instead of on first use; the
            // list itself is discarded.
            _container.ResolveKeyed<IEnumerable<object>>(typeof(PrecreationAttribute));
            // Register may return null, and then there is nothing to dispose.
            _container.Resolve<YPayPaymentProcessor>().Register()?.DisposeWith(_disposables);
            _container.Resolve<IYPayService>().Start();
            _container.Resolve<RefundWorker>().Start();

            PluginContext.Operations.AddButtonToPluginsMenu("ZallaTix: настройки", _ => ShowConfiguration())
                .DisposeWith(_disposables);
            PluginContext.Operations.AddButtonToPluginsMenu("ZallaTix: сканер", _ => ShowScannerConfiguration())
                .DisposeWith(_disposables);
            logger.Information("[{plugin}] Started", nameof(ZallaTixPlugin));
        }

        private void ShowConfiguration()
        {
            var configuration = _container.Resolve<IYPayViewService>().ShowConfigurationView(_configuration);
            if (configuration != null)
                SaveConfiguration(configuration);
        }

        private void ShowScannerConfiguration()
        {
            var configuration = _container.Resolve<IYPayViewService>().ShowScannerConfiguration(_configuration);
            if (configuration == null)
                return;

            _container.Resolve<IDeviceService>().UpdateScannerSubscription(configuration.SerialPortName);
            SaveConfiguration(configuration);
        }

        private void SaveConfiguration(YPayConfiguration configuration)
        {
            // The file is written before the field changes, so a failed write throws and the old
            // settings stay in memory.
            File.WriteAllText(Path.Combine(Folder, ConfigurationFileName),
                JsonConvert.SerializeObject(configuration, Formatting.Indented));
            _configuration = configuration;
        }

        public void Dispose()
        {
            _disposables.Dispose();
            Log.CloseAndFlush();
        }
    }
}
