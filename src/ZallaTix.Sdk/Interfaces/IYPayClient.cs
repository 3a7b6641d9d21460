using System.Threading;
using System.Threading.Tasks;
using ZallaTix.Sdk.Enums;
using ZallaTix.Sdk.Models;
using ZallaTix.Sdk.Models.CashRegister.Requests;
using ZallaTix.Sdk.Models.CashRegister.Responses;
using ZallaTix.Sdk.Models.ServiceOperationResults;
using ZallaTix.Sdk.Models.V1.Requests;
using ZallaTix.Sdk.Models.V1.Responses;
using ZallaTix.Sdk.Services;

namespace ZallaTix.Sdk.Interfaces
{
    public interface IYPayClient
    {
        Task<OperationResult<SendClientInfoResponse, ErrorStatus>> SendClientInfo(
            string phone, string email, string code = null, CancellationToken cancellationToken = default(CancellationToken));

        Task<OperationResult<CreatePaymentResponse, ErrorStatus>> CreatePayment(
            string orderNumber, string payloadToken, string merchantId,
            CancellationToken cancellationToken = default(CancellationToken));

        Task<OperationResult<AcceptTransactionResponse, ErrorStatus>> AcceptTransaction(
            AcceptTransactionRequest request, CancellationToken cancellationToken = default(CancellationToken));

        Task<OperationResult<ConfirmPaymentResponse, ErrorStatus>> ConfirmPayment(
            ConfirmPaymentRequest request, CancellationToken cancellationToken = default(CancellationToken));

        Task<OperationResult<RollbackPaymentResponse, ErrorStatus>> RollbackPayment(
            RollbackPaymentRequest request, CancellationToken cancellationToken = default(CancellationToken));

        Task<OperationResult<CreateRefundOrderResponse, ErrorStatus>> CreateRefundOrder(
            CreateRefundOrderRequest request, CancellationToken cancellationToken = default(CancellationToken));

        Task<OperationResult<RefundPaymentResponse, ErrorStatus>> RefundPayment(
            RefundPaymentRequest request, CancellationToken cancellationToken = default(CancellationToken));

        Task<OperationResult<PaymentResponse, ErrorStatus>> PostPaymentGetToken(
            V1PaymentGetTokenRequest request, CancellationToken cancellationToken = default(CancellationToken));

        Task<OperationResult<PaymentResponse, ErrorStatus>> PostPayment(V1PaymentRequest request, CancellationToken cancellationToken = default(CancellationToken));
        Task<OperationResult<Models.V1.Responses.ConfirmPaymentResponse, ErrorStatus>> PostPaymentConfirm(Models.V1.Requests.ConfirmPaymentRequest request,
                                                                                                 CancellationToken            cancellationToken = default(CancellationToken));
        Task<OperationResult<Models.V1.Responses.RollbackPaymentResult, ErrorStatus>> PostPaymentRollback(Models.V1.Requests.RollbackPaymentRequest request,
                                                                                                   CancellationToken              cancellationToken = default(CancellationToken));
        Task<OperationResult<Models.V1.Responses.RefundPaymentResult, ErrorStatus>> PostPaymentRefund(Models.V1.Requests.RefundPaymentRequest request,
                                                                                                 CancellationToken             cancellationToken = default(CancellationToken));

        Task<OperationResult<bool, ErrorStatus>> CheckEndpointAlive(string route, CancellationToken cancellationToken = default);
    }
}
