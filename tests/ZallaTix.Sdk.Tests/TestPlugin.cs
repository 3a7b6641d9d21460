/*
 * Assembles the plug-in by hand for tests. One TestPlugin starts a local Yandex Pay server and
 * points the configuration at it. It then builds the clients, service, payment processor and event
 * handlers over a FrontHost, and offers cashier actions: new order, add payment, scan and go to
 * payment, pay. Every consumer gets the configuration as a delegate, so a test that changes
 * Configuration afterwards changes what the clients and handlers see. CashierDialogs answers the
 * plug-in's dialogs by a rule each test sets. Dispose stops the handlers before the server and
 * removes the per-instance cache folder.
 */
using System.Globalization;
using Autofac;
using Autofac.Core;
using Clients.General.HttpClient.Interfaces;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Ninject;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models.CacheOptions;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Enums;
using Plugin.Sdk.Wpf.Interfaces;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using Serilog;
using YandexPay;
using ZallaTix.Sdk.DependencyInjection.Ninject;
using ZallaTix.Sdk.Enums;
using ZallaTix.Sdk.EventHandlers;
using ZallaTix.Sdk.Interfaces;
using ZallaTix.Sdk.Models;
using ZallaTix.Sdk.Processors;
using ZallaTix.Sdk.Services;

// iikoFront keeps one PluginContext per process: tests that start a host run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZallaTix.Sdk.Tests
{
    /// <summary>
    /// The plug-in's classes joined as ZallaTixModules and the plug-in start join them (the container itself needs WPF),
    /// inside the stand-in iikoFront, paying through the Yandex Pay replacement.
    /// </summary>
    public sealed class TestPlugin : IDisposable
    {
        /// <summary>
        /// This is both Guest's phone and the loyalty id Wallet uses by default, which ties new
        /// wallets to Guest.
        /// </summary>
        public const string Phone = "+79123456789";
        public readonly FrontHost Host = new();
        /// <summary>
        /// The constructor writes these same credentials into Configuration.
        /// </summary>
        public readonly YandexPayServer Server = new("api-key", "user-token", "auth-token", "software-auth");
        public readonly YPayConfiguration Configuration = new();
        public readonly CashierDialogs Dialogs = new();
        public readonly ILogger Logger = new LoggerConfiguration().CreateLogger();
        /// <summary>
        /// Quick pay is bound to the payment processor through its PaymentSystemKey; Cash has none.
        /// </summary>
        public readonly PaymentType QuickPay = new() { Name = "Yandex QuickPay", PaymentSystemKey = YPayPaymentProcessor.Key };
        public readonly PaymentType Cash = new() { Name = "Cash" };
        public readonly Client Guest = new() { Name = "Guest", Phones = { new Contact(Phone) }, Emails = { new Contact("guest@example.com") } };
        public readonly IExternalDataService ExternalData;
        public readonly YPayClientService Client;
        public readonly YPayService Service;
        public readonly PendingRefundStore RefundStore;
        public readonly YPayPayment Payment;
        public readonly YPayPaymentProcessor Processor;
        private readonly StandardKernel _kernel = new(new NinjectHttpClientModule());
        private readonly List<IDisposable> _handlers = new();
        /// <summary>
        /// A fresh folder under the temp path per instance keeps one test's pending refunds away
        /// from the next; Dispose deletes it.
        /// </summary>
        private readonly string _cacheFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public TestPlugin(YPayApiVersion apiVersion = YPayApiVersion.V1)
        {
            // ru-RU is set for the current thread and as the default for threads created later, so
            // work done on other threads uses the same culture.
            CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("ru-RU");
            Server.Start();
            Configuration.ApiVersion = apiVersion;
            // Both API versions get credentials and the server address up front, so switching
            // ApiVersion later needs no other setup.
            Configuration.ApiV1 = new ApiV1Configuration { ApiKey = "api-key", UserToken = "user-token", Server = Server.BaseUrl };
            Configuration.Server = Server.BaseUrl;
            Configuration.AuthorizationToken = "auth-token";
            Configuration.SoftwareAuthorization = "software-auth";
            Host.PaymentTypes.AddRange(new[] { Cash, QuickPay });
            Host.Clients.Add(Guest);

            // A delegate rather than a copy: clients and handlers read Configuration on each use,
            // so later changes such as CpqrDisabled or ApiVersion take effect.
            Func<YPayConfiguration> configuration = () => Configuration;
            var http = _kernel.Get<IGenericHttpClient.Factory>();
            // One set of host credentials is shared by the external data store, the service and
            // the payment.
            var credentials = Host.Operations.GetCredentials();
            ExternalData = new ExternalDataService(Host.Operations, credentials);
            Client = new YPayClientService(new YPayCashRegisterClient(Logger, http, configuration),
                new YPayV1Client(Logger, http, configuration), configuration);
            var viewService = new YPayViewService(Dialogs, Logger);
            Service = new YPayService(Logger, ExternalData, Host.Operations, new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions()))), Client, viewService, credentials);
            RefundStore = new PendingRefundStore(new LocalCacheService(new LocalCacheOptions { Folder = _cacheFolder }));
            Payment = new YPayPayment(Logger, Host.Operations, Service, credentials);
            Processor = new YPayPaymentProcessor(Logger, Client, viewService,
                new TransformerProcessor(new IStringTransformer[] { new StringTransformer(), new CpqrTransformer() }),
                ExternalData, Service, Payment, RefundStore);
            // Service starts before the handlers that call it, and it is kept in _handlers so
            // Dispose releases it along with them.
            Service.Start();
            _handlers.Add(Service);
            _handlers.Add(new BarcodeScannedHandler(Host, Service, Logger, configuration));
            _handlers.Add(new ScreenChangeHandler(Service, ExternalData, Host, Logger));
            _handlers.Add(new OrderChangedHandler(Host, Host.Operations, Logger, Client, ExternalData));
        }

        /// <summary>A new guest wallet: each CPQR code pays once.</summary>
        public string Wallet(decimal balance, string loyaltyId = Phone)
        {
            // YAQR plus the 32 hex digits of a new Guid gives a payload that is unique per call
            // and in the form the CPQR transformer accepts.
            var payload = "YAQR" + Guid.NewGuid().ToString("N");
            Server.AddWallet(payload, balance, loyaltyId);
            return payload;
        }

        public Order NewOrder(decimal sum = 100m) =>
            Host.AddOrder(new Order { Items = { new ProductItem { Product = new Named("Борщ"), ResultSum = sum } } });

        /// <summary>The cashier adds a payment item to an order that is not open on screen.</summary>
        public void AddPayment(Order order, PaymentType type, decimal sum)
        {
            // This goes through an edit session submitted with the host's credentials, not through
            // the order open on screen.
            var session = Host.Operations.CreateEditSession();
            session.AddExternalPaymentItem(sum, false, null, null, type, order);
            Host.Operations.SubmitChanges(session, Host.Credentials);
        }

        /// <summary>The cashier opens the order, scans the guest's code and goes to the payment screen.</summary>
        public Order ScanAndGoToPayment(string payload, decimal sum = 100m)
        {
            var order = NewOrder(sum);
            Host.OpenOrder(order);
            Host.ScanBarcodeInOrderEdit(payload);
            Host.NavigateToPaymentScreen();
            return order;
        }

        /// <summary>
        /// Pays the whole ResultSum against the order's one quick pay item; Single throws if there
        /// is none or more than one.
        /// </summary>
        public void Pay(Order order) =>
            Processor.PaySilently(order.ResultSum, order, order.Payments.Single(p => p.Type == QuickPay), Guid.NewGuid(),
                Host.Terminal, Host.Cashier, null, null);

        public static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            // Polls every 50 ms; on timeout it returns without error, and the caller's assertion
            // then fails.
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < deadline)
                Thread.Sleep(50);
        }

        public void Dispose()
        {
            // Handlers go first so no event reaches a disposed kernel or server; the cache folder
            // is removed last, recursively.
            _handlers.ForEach(handler => handler.Dispose());
            _kernel.Dispose();
            Server.Dispose();
            if (Directory.Exists(_cacheFolder))
                Directory.Delete(_cacheFolder, true);
        }
    }

    /// <summary>The cashier in front of the plug-in's dialogs: confirms or cancels, and scans the code it is given.</summary>
    public sealed class CashierDialogs : IDialogService
    {
        public readonly List<string> Shown = new();
        public Exception Cancel;
        public string ScannedCode;

        public void ShowDialog<TViewModel>(ProcessAttachingType attachingType, string title, params Parameter[] parameters) where TViewModel : class
        {
            // Records each dialog by view model name. With Cancel set it calls onError; otherwise
            // it answers a scan prompt with ScannedCode. Any other dialog returns at once as if
            // confirmed.
            Shown.Add(typeof(TViewModel).Name);
            // Single throws if the named parameter is missing or repeated.
            T Argument<T>(string name) => (T)parameters.OfType<NamedParameter>().Single(p => p.Name == name).Value;
            if (Cancel != null)
                Argument<Action<Exception>>("onError")(Cancel);
            else if (parameters.OfType<NamedParameter>().Any(p => p.Name == "scanValue"))
                Argument<Action<string>>("scanValue")(ScannedCode);
        }
    }
}
