/*
 * YPay client contract keyed by transaction id strings, which GetTransactionId builds from a
 * transaction Guid and an order Guid. Every call except SendClientInfo is synchronous and returns
 * a Response wrapper.
 */
using System.Threading;
using System.Threading.Tasks;
using Resto.Front.Api.Data.Orders;
using ZallaTix.Sdk.Models;

namespace ZallaTix.Sdk.Interfaces
{
    public interface IYPayClient
    {
        Response<PaymentResponse> Pay(string zallaTixTransactionId, string quickpayId, string posId, string cachierId,
            decimal sum, string cpqrPayload, IOrder order, CancellationToken cancellationToken = default);

        Response<StatusResponse> CheckStatus(string zallaTixTransactionId, CancellationToken cancellationToken = default);

        Response<RefundResponse> Refund(string zallaTixTransactionId, decimal sum, IOrder order, CancellationToken cancellationToken = default);

        /// <summary>
        /// This Refund overload takes a PendingRefund, which CreatePendingRefund builds from the
        /// same id, sum and order that the first overload takes.
        /// </summary>
        Response<RefundResponse> Refund(PendingRefund refund, CancellationToken cancellationToken = default);

        PendingRefund CreatePendingRefund(string transactionId, decimal sum, IOrder order);

        Response<RollbackResponse> Rollback(string zallaTixTransactionId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Phone is required; email and code may be null.
        /// </summary>
        Task SendClientInfo(string clientPhone, string? clientEmail = null, string? code = null,
            CancellationToken cancellationToken = default);

        Response<StartSessionResponse> StartSession(string id, string cpqrPayload, CancellationToken cancellationToken = default);

        string GetTransactionId(Guid transactionId, Guid orderId);
    }
}
