// Stand-in for the iikoFront plug-in API (Resto.Front.Api, shipped with iikoFront only): the services the plug-in calls.
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>The class iikoFront creates when it loads a plug-in; disposed when it unloads it.</summary>
    public interface IFrontPlugin : IDisposable { }

    public interface IReceiptPrinter { }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message, Exception exception = null);
    }

    /// <summary>
    /// iikoFront fills these before it creates the plug-in, whereas here only the FrontHost
    /// constructor sets them, so they stay null until a FrontHost is made.
    /// </summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; internal set; }
        public static INotificationService Notifications { get; internal set; }
        public static ILog Log { get; internal set; }
    }

    /// <summary>A notification whose handlers answer whether they handled it; the first that does ends it.</summary>
    public interface IHandledObservable<out T>
    {
        IDisposable Subscribe(Func<T, bool> handler);
    }

    public interface INotificationService
    {
        IHandledObservable<(string ScanValue, IOrder Order, IOperationService OperationService, IViewManager ViewManager)> OrderEditBarcodeScanned { get; }
        IObservable<(IOrder Order, IPointOfSale PointOfSale, IOperationService Operation, IViewManager ViewManager, INavigatingToPaymentScreenOperationContext OperationContext)> NavigatingToPaymentScreen { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
    }

    public interface IOperationService
    {
        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        IReadOnlyList<IOrder> GetOrders();
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        IPaymentType GetPaymentTypeById(Guid paymentTypeId);
        string GetPaymentSystemKey(IPaymentType paymentType);
        IEditSession CreateEditSession();
        void SubmitChanges(IEditSession session, ICredentials credentials);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void PayOrder(IOrder order, bool isProcessed, ICredentials credentials);
        ITerminal GetHostTerminal();
        /// <summary>The credentials the plug-in works with.</summary>
        ICredentials GetCredentials();
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
        void AddErrorMessage(string message, TimeSpan? timeout = null);
        void AddWarningMessage(string message, TimeSpan? timeout = null);
        IClient TryGetClientById(Guid clientId);
        IReadOnlyList<IClient> SearchClients(string value, ICredentials credentials, SearchType searchType, ClientFields fields);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        void AddOrderExternalData(string key, string value, IOrder order, ICredentials credentials);
        void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials);
        /// <summary>An operation that other plug-ins call by name: the handler gets the JSON argument and the caller's name and answers JSON.</summary>
        IDisposable RegisterExternalOperation(string serviceName, string operationName, Func<string, string, string> handler);
        string CallExternalOperation(string serviceName, string operationName, string json, string caller);
        IDisposable AddButtonToPluginsMenu(string caption, Action<IViewManager> callback);
    }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
    }
}

namespace Resto.Front.Api.UI
{
    /// <summary>
    /// Only the OK popup is declared in this stub, whereas iikoFront's view manager also offers
    /// other dialogs, such as yes/no questions and text input.
    /// </summary>
    public interface IViewManager
    {
        void ShowOkPopup(string title, string message);
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext { }
}

namespace Resto.Front.Api.Editors
{
    public interface IEditSession
    {
        IPaymentItem AddExternalPaymentItem(decimal sum, bool isProcessed, ExternalPaymentItemAdditionalData additionalData, IPaymentDataContext context, IPaymentType paymentType, IOrder order);
        void ChangePaymentItemSum(decimal sum, decimal tipsSum, decimal processedSum, IPaymentItem paymentItem, IOrder order);
        void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order);
        void AddClientToOrder(IClient client, IOrder order);
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class OperationServiceExtensions
    {
        public static void DeleteExternalPaymentItem(this IOperationService operationService, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            var session = operationService.CreateEditSession();
            session.DeleteExternalPaymentItem(paymentItem, order);
            operationService.SubmitChanges(session, credentials);
        }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(Guid id, Type type) : base($"{type.Name} {id} not found") { }
    }

    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message) { }
    }

    public class EntityModifiedException : Exception
    {
        public EntityModifiedException(string message) : base(message) { }
    }

    public class ConstraintViolationException : Exception
    {
        public ConstraintViolationException(string message) : base(message) { }
    }

    public class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message) : base(message) { }
    }

    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, bool isUserMessage = true) : base(message) => IsUserMessage = isUserMessage;
        public bool IsUserMessage { get; }
    }

    public class PaymentActionCancelledException : Exception
    {
        public PaymentActionCancelledException(string message = null) : base(message) { }
    }
}
