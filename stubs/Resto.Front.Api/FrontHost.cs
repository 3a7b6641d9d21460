// Stand-in for iikoFront itself: an in-memory host that keeps orders, payment types, clients and external
// operations, raises the notifications a plug-in subscribes to and answers the plug-in's calls.
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
    public class FrontHost : INotificationService, IViewManager, ILog, INavigatingToPaymentScreenOperationContext
    {
        private readonly object _sync = new();
        private readonly List<Order> _orders = new();
        private readonly Dictionary<Order, int> _revisions = new();
        private readonly Dictionary<(string, string), Func<string, string, string>> _externalOperations = new();
        private readonly HandledSubject<(string, IOrder, IOperationService, IViewManager)> _barcodeScanned = new();
        private readonly Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> _navigating = new();
        private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new();

        public FrontHost()
        {
            Operations = new OperationService(this, editContext: false);
            EditContext = new OperationService(this, editContext: true);
            PluginContext.Operations = Operations;
            PluginContext.Notifications = this;
            PluginContext.Log = this;
        }

        public IOperationService Operations { get; }
        /// <summary>The operation service handed with order-edit notifications: it may change the order open on screen.</summary>
        public IOperationService EditContext { get; }
        public ICredentials Credentials { get; } = new Credentials();
        public Terminal Terminal { get; } = new() { Name = "Terminal 1" };
        public IUser Cashier { get; } = new User { Name = "Cashier" };
        public List<PaymentType> PaymentTypes { get; } = new();
        public List<Client> Clients { get; } = new();
        public List<string> Messages { get; } = new();
        public List<string> Popups { get; } = new();
        public List<string> LogLines { get; } = new();
        public Dictionary<string, Action<IViewManager>> PluginsMenu { get; } = new();
        /// <summary>The order open in the order-edit screen, if any.</summary>
        public Order CurrentOrder { get; private set; }

        public Order AddOrder(Order order)
        {
            lock (_sync)
            {
                order.Number = _orders.Count + 1;
                _orders.Add(order);
                _revisions[order] = 0;
                return order;
            }
        }

        public void OpenOrder(Order order) => CurrentOrder = order;
        public void CloseOrderEdit() => CurrentOrder = null;

        public bool ScanBarcodeInOrderEdit(string barcode) =>
            _barcodeScanned.Raise((barcode, CurrentOrder, EditContext, this));

        public void NavigateToPaymentScreen() =>
            _navigating.OnNext((CurrentOrder, Terminal, EditContext, this, this));

        public void PressPluginsMenuButton(string caption) => PluginsMenu[caption](this);

        IHandledObservable<(string ScanValue, IOrder Order, IOperationService OperationService, IViewManager ViewManager)> INotificationService.OrderEditBarcodeScanned => _barcodeScanned;
        IObservable<(IOrder Order, IPointOfSale PointOfSale, IOperationService Operation, IViewManager ViewManager, INavigatingToPaymentScreenOperationContext OperationContext)> INotificationService.NavigatingToPaymentScreen => _navigating;
        IObservable<EntityChangedEventArgs<IOrder>> INotificationService.OrderChanged => _orderChanged;

        /// <summary>
        /// Records the popup text and returns at once, instead of showing a dialog and waiting for
        /// the user to press OK as iikoFront does.
        /// </summary>
        void IViewManager.ShowOkPopup(string title, string message) => Popups.Add($"{title}: {message}");
        /// <summary>
        /// These log lines go to the in-memory LogLines list rather than to iikoFront's plug-in
        /// log, and Error keeps only the exception's message, not its stack trace.
        /// </summary>
        void ILog.Info(string message) => LogLines.Add(message);
        void ILog.Warn(string message) => LogLines.Add(message);
        void ILog.Error(string message, Exception exception) => LogLines.Add($"{message} {exception?.Message}");

        private Order Find(Guid orderId)
        {
            lock (_sync)
                return _orders.FirstOrDefault(o => o.Id == orderId);
        }

        private Order Get(IOrder order) => Find(order.Id) ?? throw new EntityNotFoundException(order.Id, typeof(IOrder));

        /// <summary>Applies a change to an order: refused while the order is open on screen, unless asked from the edit context.</summary>
        private void Change(Order order, OperationService caller, Action change)
        {
            lock (_sync)
            {
                if (ReferenceEquals(order, CurrentOrder) && !caller.IsEditContext)
                    throw new EntityAlreadyInUseException($"Order {order.Number} is being edited");
                if (order.Status == OrderStatus.Closed)
                    throw new ConstraintViolationException($"Order {order.Number} is closed");
                change();
                _revisions[order]++;
            }

            _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));
        }

        private sealed class HandledSubject<T> : IHandledObservable<T>
        {
            private readonly List<Func<T, bool>> _handlers = new();

            public IDisposable Subscribe(Func<T, bool> handler)
            {
                lock (_handlers) _handlers.Add(handler);
                return System.Reactive.Disposables.Disposable.Create(() => { lock (_handlers) _handlers.Remove(handler); });
            }

            public bool Raise(T value)
            {
                Func<T, bool>[] handlers;
                lock (_handlers) handlers = _handlers.ToArray();
                return handlers.Any(handler => handler(value));
            }
        }

        private sealed class EditSession : IEditSession
        {
            public readonly List<(Order Order, int Revision, Action Change)> Changes = new();
            private readonly FrontHost _host;

            public EditSession(FrontHost host) => _host = host;

            private void Add(IOrder order, Action<Order> change)
            {
                var target = _host.Get(order);
                lock (_host._sync)
                    Changes.Add((target, _host._revisions[target], () => change(target)));
            }

            public IPaymentItem AddExternalPaymentItem(decimal sum, bool isProcessed, ExternalPaymentItemAdditionalData additionalData,
                IPaymentDataContext context, IPaymentType paymentType, IOrder order)
            {
                var item = new PaymentItem { Type = paymentType, Sum = sum, IsExternal = true, AdditionalData = additionalData };
                Add(order, o => o.PaymentList.Add(item));
                return item;
            }

            /// <summary>
            /// Only Sum changes here and the tips and processed sums are ignored, whereas iikoFront
            /// sets all three on the payment item.
            /// </summary>
            public void ChangePaymentItemSum(decimal sum, decimal tipsSum, decimal processedSum, IPaymentItem paymentItem, IOrder order) =>
                Add(order, o => o.PaymentList.First(p => p.Id == paymentItem.Id).Sum = sum);

            public void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order) =>
                Add(order, o =>
                {
                    if (o.PaymentList.RemoveAll(p => p.Id == paymentItem.Id && p.IsExternal) == 0)
                        throw new ConstraintViolationException($"No external payment item {paymentItem.Id} in order {o.Number}");
                });

            public void AddClientToOrder(IClient client, IOrder order) =>
                Add(order, o =>
                {
                    if (!o.Customers.Contains(client.Id))
                        o.Customers.Add(client.Id);
                });
        }

        private sealed class OperationService : IOperationService
        {
            private readonly FrontHost _host;

            public OperationService(FrontHost host, bool editContext)
            {
                _host = host;
                IsEditContext = editContext;
            }

            public bool IsEditContext { get; }

            public IOrder GetOrderById(Guid orderId) =>
                _host.Find(orderId) ?? throw new EntityNotFoundException(orderId, typeof(IOrder));

            public IOrder TryGetOrderById(Guid orderId) => _host.Find(orderId);

            public IReadOnlyList<IOrder> GetOrders()
            {
                lock (_host._sync)
                    return _host._orders.ToArray();
            }

            public IReadOnlyList<IPaymentType> GetPaymentTypes() => _host.PaymentTypes.ToArray();

            public IPaymentType GetPaymentTypeById(Guid paymentTypeId) =>
                _host.PaymentTypes.FirstOrDefault(t => t.Id == paymentTypeId)
                ?? throw new EntityNotFoundException(paymentTypeId, typeof(IPaymentType));

            public string GetPaymentSystemKey(IPaymentType paymentType) =>
                _host.PaymentTypes.FirstOrDefault(t => t.Id == paymentType.Id)?.PaymentSystemKey;

            public IEditSession CreateEditSession() => new EditSession(_host);

            public void SubmitChanges(IEditSession session, ICredentials credentials)
            {
                var changes = ((EditSession)session).Changes;
                foreach (var group in changes.GroupBy(c => c.Order))
                {
                    lock (_host._sync)
                        if (group.Min(c => c.Revision) != _host._revisions[group.Key])
                            throw new EntityModifiedException($"Order {group.Key.Number} was changed since the edit began");
                    _host.Change(group.Key, this, () =>
                    {
                        foreach (var change in group)
                            change.Change();
                    });
                }
            }

            public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials)
            {
                var target = _host.Get(order);
                _host.Change(target, this, () =>
                {
                    var item = target.PaymentList.FirstOrDefault(p => p.Id == paymentItem.Id)
                               ?? throw new EntityNotFoundException(paymentItem.Id, typeof(IPaymentItem));
                    if (item.IsExternal)
                        throw new ConstraintViolationException($"Payment item {item.Type.Name} belongs to an external payment system");
                    target.PaymentList.Remove(item);
                });
            }

            public void PayOrder(IOrder order, bool isProcessed, ICredentials credentials)
            {
                var target = _host.Get(order);
                _host.Change(target, this, () =>
                {
                    if (target.PaymentList.Sum(p => p.Sum) != target.ResultSum)
                        throw new PaymentActionFailedException($"Order {target.Number} is not paid in full");
                    // No payment system is ever registered (RegisterPaymentSystem needs a licence), so its items can't be paid.
                    var external = target.PaymentList.FirstOrDefault(p => GetPaymentSystemKey(p.Type) != null);
                    if (external != null)
                        throw new LicenseRestrictionException($"Payment system {GetPaymentSystemKey(external.Type)} is not licensed");
                    target.Status = OrderStatus.Closed;
                });
            }

            public ITerminal GetHostTerminal() => _host.Terminal;

            public ICredentials GetCredentials() => _host.Credentials;

            /// <summary>
            /// Registration always throws in this stub, so no payment processor can ever be
            /// registered, whereas iikoFront registers the processor when its licence allows and
            /// returns a handle that unregisters it.
            /// </summary>
            public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor) =>
                throw new LicenseRestrictionException($"No licence for payment system {paymentProcessor.PaymentSystemKey}");

            /// <summary>
            /// The timeout is ignored here and the text is only added to Messages, whereas
            /// iikoFront shows the message on screen for that time.
            /// </summary>
            public void AddErrorMessage(string message, TimeSpan? timeout = null) => _host.Messages.Add(message);

            public void AddWarningMessage(string message, TimeSpan? timeout = null) => _host.Messages.Add(message);

            public IClient TryGetClientById(Guid clientId) => _host.Clients.FirstOrDefault(c => c.Id == clientId);

            public IReadOnlyList<IClient> SearchClients(string value, ICredentials credentials, SearchType searchType, ClientFields fields)
            {
                bool Match(string candidate) => candidate != null &&
                    (searchType == SearchType.Equals ? candidate == value : candidate.Contains(value));
                return _host.Clients.Where(c => fields switch
                {
                    ClientFields.Phone => c.Phones.Any(p => Match(p.Value)),
                    ClientFields.Email => c.Emails.Any(e => Match(e.Value)),
                    ClientFields.CardNumber => Match(c.CardNumber),
                    _ => Match(c.Name)
                }).ToArray();
            }

            public string TryGetOrderExternalDataByKey(IOrder order, string key)
            {
                lock (_host._sync)
                    return _host.Get(order).ExternalData.TryGetValue(key, out var value) ? value : null;
            }

            public void AddOrderExternalData(string key, string value, IOrder order, ICredentials credentials)
            {
                var target = _host.Get(order);
                lock (_host._sync)
                    target.ExternalData[key] = value;
                _host._orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(target));
            }

            public void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials)
            {
                lock (_host._sync)
                    _host.Get(order).ExternalData.Remove(key);
            }

            public IDisposable RegisterExternalOperation(string serviceName, string operationName, Func<string, string, string> handler)
            {
                lock (_host._sync)
                    _host._externalOperations.Add((serviceName, operationName), handler);
                return System.Reactive.Disposables.Disposable.Create(() =>
                {
                    lock (_host._sync)
                        _host._externalOperations.Remove((serviceName, operationName));
                });
            }

            public string CallExternalOperation(string serviceName, string operationName, string json, string caller)
            {
                Func<string, string, string> handler;
                lock (_host._sync)
                    if (!_host._externalOperations.TryGetValue((serviceName, operationName), out handler))
                        throw new InvalidOperationException($"No external operation {serviceName}/{operationName}");
                return handler(json, caller);
            }

            public IDisposable AddButtonToPluginsMenu(string caption, Action<IViewManager> callback)
            {
                _host.PluginsMenu.Add(caption, callback);
                return System.Reactive.Disposables.Disposable.Create(() => _host.PluginsMenu.Remove(caption));
            }
        }
    }
}
