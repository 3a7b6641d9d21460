/*
 * Builds three Polly retry pipelines. The payment pipeline retries token failures and removes the
 * order's token before each retry. The network pipeline retries only NetworkConnectException. The
 * status pipeline polls once a second until a definite payment status arrives or one minute runs
 * out.
 */
using Plugin.Sdk.Extensions;
using Polly;
using Polly.Retry;
using Serilog;
using ZallaTix.Sdk.Exceptions;
using ZallaTix.Sdk.Interfaces;
using ZallaTix.Sdk.Models;
using ZallaTix.Sdk.Processors;

namespace ZallaTix.Sdk.Extensions;

public static class RetryPolicyExtension
{
    /// <summary>
    /// Counts retries, not executions: with 5 retries an operation can run up to six times, one
    /// second apart.
    /// </summary>
    private static readonly int _maxAttempts = 5;

    /// <summary>
    /// A retry happens when an attempt throws a token exception, or returns a Failed transaction
    /// whose Exception is a token exception, because &amp;&amp; binds tighter than ||. Every other
    /// result or exception is returned to the caller unchanged.
    /// </summary>
    public static ResiliencePipeline<YandexTransaction> GetPaymentPipeline(Guid orderId,
        Resto.Front.Api.IOperationService operationService, IYPayService yPayService, ILogger? logger = default) =>
        new ResiliencePipelineBuilder<YandexTransaction>()
            .AddRetry(new RetryStrategyOptions<YandexTransaction>()
            {
                MaxRetryAttempts = _maxAttempts,
                Delay = 1.Seconds(),
                ShouldHandle = args => new ValueTask<bool>(args.Outcome.Exception is YandexQuickPaymentTokenException ||
                                                           args.Outcome.Result?.Status ==
                                                           Enums.YandexTransactionStatus.Failed && args.Outcome.Result.Exception is YandexQuickPaymentTokenException),
                OnRetry = args =>
                {
                    logger?.Error(args.Outcome.Exception, "[{processor}:{method}] Error execute payment. Attempt: {count}",
                        nameof(YPayPaymentProcessor), nameof(YPayPaymentProcessor.Pay), args.AttemptNumber);
                    // Runs before every retry, so each new attempt starts after RemoveYToken has
                    // cleared the order's token.
                    yPayService.RemoveYToken(orderId, false, operationService);
                    return default;
                }
            }).Build();

    /// <summary>
    /// A null maxAttempts falls back to 5, and exceptions other than NetworkConnectException go
    /// straight to the caller without a retry.
    /// </summary>
    public static ResiliencePipeline GetNetworkPipeline(string method, int? maxAttempts = null, ILogger? logger = default) =>
        new ResiliencePipelineBuilder().AddRetry(new RetryStrategyOptions()
        {
            MaxRetryAttempts = maxAttempts ?? _maxAttempts,
            ShouldHandle = args => new ValueTask<bool>(args.Outcome.Exception is NetworkConnectException),
            Delay = 1.Seconds(),
            OnRetry = args =>
            {
                logger?.Error(args.Outcome.Exception, "[{processor}:{method}] Error network connect. Attempt: {attempt}",
                    nameof(YPayPaymentProcessor), method, args.AttemptNumber);
                return default;
            }
        }).Build();
    
    /// <summary>
    /// The timeout is added first, so it is the outer strategy and limits all retries together to
    /// one minute. The retry count is effectively unlimited, so the timeout is what ends the
    /// polling, and Polly throws TimeoutRejectedException when it does. The ShouldHandle check
    /// retries on any exception and on any response without HTTP 200 and a status. It stops only
    /// when IsPending turns false; for example, PENDING with a reason code stops, while PENDING
    /// without one keeps polling.
    /// </summary>
    public static ResiliencePipeline<Response<StatusResponse>> GetCheckStatusPipeline(ILogger? logger = default) =>
        new ResiliencePipelineBuilder<Response<StatusResponse>>()
            .AddTimeout(timeout: 1.Minutes())
            .AddRetry(new RetryStrategyOptions<Response<StatusResponse>>()
            {
                MaxRetryAttempts = int.MaxValue,
                Delay = 1.Seconds(),
                ShouldHandle = args =>
                    new ValueTask<bool>(args.Outcome.Exception is not NetworkConnectException && (args.Outcome.Exception != null || HasPaymentStatus(args.Outcome.Result)) ? IsPending(args.Outcome.Result) : true),
                OnRetry = args =>
                {
                    // A non-network exception carries no result, so IsPending sees null and that
                    // attempt is logged on the pending branch.
                    if(args.Outcome.Exception is NetworkConnectException exception)
                        logger?.Error(exception, "[{processor}:{method}] Network connection error. Attempt: {attempt}",
                            nameof(YPayPaymentProcessor), nameof(YPayPaymentProcessor.CheckStatus), args.AttemptNumber);
                    else if (IsPending(args.Outcome.Result))
                        logger?.Information("[{processor}:{method}] Transaction is still pending. Attempt: {attempt}",
                            nameof(YPayPaymentProcessor), nameof(YPayPaymentProcessor.CheckStatus), args.AttemptNumber);
                    return default;
                }
            }).Build();

    /// <summary>
    /// Both HTTP 200 and a non-null payment status are required; a 200 without a status still
    /// counts as no answer.
    /// </summary>
    private static bool HasPaymentStatus(Response<StatusResponse>? response) =>
        response?.StatusCode == 200 && response.Data?.Order?.PaymentStatus != null;

    /// <summary>
    /// A status counts as pending when it is missing, equals the enum's default value, or is
    /// PENDING with no reason code.
    /// </summary>
    private static bool IsPending(Response<StatusResponse>? response) =>
        response?.Data?.Order?.PaymentStatus is null ||
        response.Data.Order.PaymentStatus == default(Enums.PaymentStatus) ||
        response.Data.Order.PaymentStatus == Enums.PaymentStatus.PENDING && response.Data.Order.ReasonCode == null;
}
