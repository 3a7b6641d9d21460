using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace ZallaTix.Sdk.Interfaces
{
    public interface IYPayService
    {
        bool StartSession(IOrder order, string cpqrPayload, IOperationService operationService,
            bool showNotificationBeforeAddPayment = true, bool tryCheckin = false);

        string GetToken(IOrder order, IOperationService operationService);

        /// <summary>
        /// Passing false leaves the payment item on the order; PaySilently and the payment retry
        /// both pass false.
        /// </summary>
        bool RemoveYToken(IOrder order, bool removePaymentItem, IOperationService operationService);

        bool RemoveYToken(Guid orderId, bool removePaymentItem, IOperationService operationService);

        bool AddYPaymentItem(IOrder order, IOperationService operationService, IViewManager viewManager);

        /// <summary>
        /// PaySilently uses the returned string as the transaction id for the pay, status and
        /// rollback calls.
        /// </summary>
        string AddYOrderId(IOrder order, Guid transactionId, IOperationService operationService);

        string GetOrderId(IOrder order, IOperationService operationService);

        void Start();
    }
}
