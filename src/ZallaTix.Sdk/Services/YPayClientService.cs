/*
 * Implements IYPayClient by forwarding each call to either the cash-register client or the V1
 * client. Most calls pick the target from the ApiVersion in the configuration at the moment of the
 * call. A stored PendingRefund is instead sent by the client matching the version recorded inside
 * it. This way a refund created under one API is completed by that same API even if the configured
 * version changes before it is sent.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Resto.Front.Api.Data.Orders;
using ZallaTix.Sdk.Enums;
using ZallaTix.Sdk.Interfaces;
using ZallaTix.Sdk.Models;

namespace ZallaTix.Sdk.Services;

public class YPayClientService: IYPayClient
{
    private readonly YPayCashRegisterClient _cashRegisterClient;
    private readonly YPayV1Client _apiV1Client;
    private readonly Func<YPayConfiguration> _configurationFactory;

    public YPayClientService(YPayCashRegisterClient cashRegisterClient,YPayV1Client apiV1Client, Func<YPayConfiguration> configurationFactory)
    {
        _cashRegisterClient = cashRegisterClient;
        _apiV1Client = apiV1Client;
        _configurationFactory = configurationFactory;
    }

    /// <summary>
    /// Unknown versions throw ArgumentOutOfRangeException here, whereas the Client property falls
    /// back to V1.
    /// </summary>
    public IYPayClient GetClient(YPayApiVersion apiVersion)
    {
        return apiVersion switch
        {
            YPayApiVersion.CashRegister => _cashRegisterClient,
            YPayApiVersion.V1 => _apiV1Client,
            _ => throw new ArgumentOutOfRangeException(nameof(apiVersion))
        };
    }

    /// <summary>
    /// Evaluated on every call, so switching ApiVersion in configuration redirects the next
    /// request. Any unrecognised value goes to the V1 client.
    /// </summary>
    private IYPayClient Client => 
        _configurationFactory().ApiVersion switch
        {
            YPayApiVersion.CashRegister => _cashRegisterClient,
            YPayApiVersion.V1 => _apiV1Client,
            _ => _apiV1Client
        };
    
    public string GetTransactionId(Guid transactionId, Guid orderId)
    {
        return Client.GetTransactionId(transactionId, orderId);
    }

    public Response<PaymentResponse> Pay(string zallaTixTransactionId, 
        string quickpayId, 
        string posId, 
        string cachierId, 
        decimal sum, 
        string cpqrPayload, 
        IOrder order, 
        CancellationToken cancellationToken = default)
    {
        return Client.Pay(zallaTixTransactionId, quickpayId, posId, cachierId, sum, cpqrPayload, order, cancellationToken);
    }

    public Response<StatusResponse> CheckStatus(string zallaTixTransactionId, CancellationToken cancellationToken = default)
    {
        return Client.CheckStatus(zallaTixTransactionId, cancellationToken);
    }

    public Response<RefundResponse> Refund(string zallaTixTransactionId, decimal sum, IOrder order, CancellationToken cancellationToken = default)
    {
        return Client.Refund(zallaTixTransactionId, sum, order, cancellationToken);
    }
    
    public Response<RollbackResponse> Rollback(string zallaTixTransactionId, CancellationToken cancellationToken = default)
    {
        return Client.Rollback(zallaTixTransactionId, cancellationToken);
    }

    public Task SendClientInfo(string clientPhone, string? clientEmail, string? code = null, CancellationToken cancellationToken = default)
    {
        return Client.SendClientInfo(clientPhone, clientEmail, code, cancellationToken);
    }

    public Response<StartSessionResponse> StartSession(string id, string cpqrPayload, CancellationToken cancellationToken = default)
    {
        return Client.StartSession(id, cpqrPayload, cancellationToken);
    }
    
    /// <summary>
    /// The currently configured client creates the refund and records its own version in it, which
    /// the Refund overload below relies on.
    /// </summary>
    public PendingRefund CreatePendingRefund(string transactionId, decimal sum, IOrder order)
    {
        return Client.CreatePendingRefund(transactionId, sum, order);
    }
    
    /// <summary>
    /// Routes by the version saved in the refund, not the current configuration. An unknown saved
    /// version throws instead of defaulting to V1.
    /// </summary>
    public Response<RefundResponse> Refund(PendingRefund refund, CancellationToken cancellationToken = default)
    {
        return GetClient(refund.ApiVersion).Refund(refund, cancellationToken);
    }
}
