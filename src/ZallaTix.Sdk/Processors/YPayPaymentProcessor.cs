/*
 * Connects a quick-payment service to the point-of-sale front API as a payment processor, with all
 * charging done on the silent path. PaySilently builds a transaction record and runs
 * CreatePaymentTransaction under a payment pipeline. If that call creates the payment, CheckStatus
 * polls for its outcome, and Rollback runs when CheckStatus asks for one. The same transaction
 * object passes through these helpers, and each helper sets Status, ReasonCode and Exception
 * instead of throwing, so PaySilently decides by Status alone. A Failed status becomes a
 * PaymentActionFailedException with a message chosen by reason code. ReturnPaymentSilently
 * refunds, then polls the private CheckStatus overload until REFUNDED, and Register sets the key
 * and registers with the host.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Collections.Generic;
using Newtonsoft.Json;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Polly.Timeout;
using ZallaTix.Sdk.Events;
using ZallaTix.Sdk.Exceptions;
using ZallaTix.Sdk.Interfaces;
using ZallaTix.Sdk.Models;
using ZallaTix.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Serilog;
using ZallaTix.Sdk.Enums;
using ZallaTix.Sdk.Extensions;
using IPaymentProcessor = Resto.Front.Api.IPaymentProcessor;

namespace ZallaTix.Sdk.Processors
{
    [Precreation]
    public class YPayPaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        private readonly ILogger _logger;
        private readonly IYPayClient _yPayClient;
        private readonly IYPayService _yPayService;
        private readonly IYPayViewService _viewService;
        private readonly IYPayPayment _yPayPayment;
        private readonly IExternalDataService _externalDataService;
        /// <summary>
        /// Receives PendingRefund records when a charge may have gone through but could not be
        /// confirmed as reversed. CheckStatus and Rollback are the only places that add to it.
        /// </summary>
        private readonly PendingRefundStore _refundStore;
        private readonly TransformerProcessor _transformerProcessor;
        /// <summary>
        /// Its token is the one passed to the refund request and to the refund status poll in
        /// ReturnPaymentSilently.
        /// </summary>
        private readonly CancellationTokenSource _tokenSource = new CancellationTokenSource();
        /// <summary>
        /// Used here only inside the text of the token-error message that PaySilently shows.
        /// </summary>
        private const int maxAttempts = 2;
        /// <summary>
        /// The default key, and also the default display name, when Register is given no custom
        /// key.
        /// </summary>
        public const string Key = "ZallaTix_QuickPayment";
        private readonly List<string> _reasonPatterns = new List<string>()
        {
            "INVALID_BST",
            "DPOP_KEY_NOT_FOUND",
            "Quickpay payment already exists"
        };
        
        private readonly List<string> _insufficientFundsPatterns = new List<string>()
        {
            "insufficient_funds",
            "NOT_ENOUGH_FUNDS",
        };
        
        /// <summary>
        /// Set by Register. When it is null, both PaymentSystemKey and PaymentSystemName fall back
        /// to Key.
        /// </summary>
        private string CustomKey;

        public YPayPaymentProcessor(ILogger logger,
            IYPayClient client,
            IYPayViewService yPayViewService,
            TransformerProcessor transformerProcessor,
            IExternalDataService externalDataService,
            IYPayService yPayService,
            IYPayPayment yPayPayment,
            PendingRefundStore refundStore)
        {
            _logger = logger;
            _yPayClient = client;
            _viewService = yPayViewService;
            _transformerProcessor = transformerProcessor;
            _externalDataService = externalDataService;
            _yPayPayment = yPayPayment;
            _yPayService = yPayService;
            _refundStore = refundStore;
        }

        /// <summary>
        /// Left empty. Charging happens in PaySilently, and Pay is empty as well.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
            
        }

        /// <summary>
        /// Writes at Warning level and always tags the method as Pay, even when
        /// CreatePaymentTransaction calls it.
        /// </summary>
        private void DebugPayLogger(string message)
        {
            _logger.Warning("[{processor}:{method}] {message}", nameof(YPayPaymentProcessor), nameof(Pay), message);
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // This overload receives no operation service, so it takes the host's one. That same
            // instance goes to every helper and to the finally block.
            var operationService = PluginContext.Operations;

            try
            {
                DebugPayLogger($"Plugin start payment transaction [order:{order.Number}|type:{paymentItem.Type.Name}|sum:{sum}]");
                
                // The record starts as New. AddYOrderId supplies the id used for pay, status,
                // rollback and refund-record calls. QuickpayId is read from the order's stored
                // data and may be replaced in CreatePaymentTransaction when a fresh scan is
                // needed.
                var transaction = new YandexTransaction()
                {
                    Status = YandexTransactionStatus.New,
                    OrderId = order.Id,
                    Sum = sum,
                    TransactionId = _yPayService.AddYOrderId(order, transactionId, operationService),
                    PosId = operationService.GetHostTerminal().Id.ToString(),
                    CashierId = cashier.Id.ToString(),
                    QuickpayId = order.GetQuickPayId(_externalDataService)
                };

                // The pipeline's result replaces the record. CreatePaymentTransaction turns
                // network and cancellation errors into a Failed status itself, so a failure
                // normally arrives here as a Status rather than as an exception.
                transaction = RetryPolicyExtension.GetPaymentPipeline(order.Id, operationService, _yPayService, _logger)
                    .Execute(() => CreatePaymentTransaction(transaction, operationService));

                // Only an HTTP 200 from the pay request yields Create. Any other result is already
                // Failed and goes straight to the switch.
                if (transaction.Status == YandexTransactionStatus.Create)
                {
                    DebugPayLogger($"Transaction is {transaction.Status}: {JsonConvert.SerializeObject(transaction, Formatting.Indented)}");

                    // Captured before CheckStatus so that CheckStatus and Rollback both work on
                    // the same pending-refund record created just before the charge.
                    var pendingRefund = transaction.PendingRefund;
                    
                    // Returns the record as Completed, Failed or Rollback.
                    transaction = CheckStatus(transaction, pendingRefund);

                    // Rollback sets Status to Failed on every path, so a payment that needed
                    // rolling back always ends in the failure branch below.
                    if (transaction.Status == YandexTransactionStatus.Rollback)
                    {
                         transaction = Rollback(transaction, pendingRefund); 
                    }
                }
                
                // Only Failed is acted on. Completed, or any other status, leaves the method
                // without throwing.
                switch (transaction.Status)
                {
                    case YandexTransactionStatus.Failed:
                    {
                        DebugPayLogger($"Transaction is failed: {JsonConvert.SerializeObject(transaction, Formatting.Indented)}");

                        // Subscribers receive the order id and the reason code. Nothing is
                        // published when the code is empty or whitespace.
                        if (!string.IsNullOrWhiteSpace(transaction.ReasonCode))
                        {
                            RxZallaTixEvents.Publish(
                                RxZallaTixEvents.QuickPayFailedPaymentEvents,
                                order.Id,
                                transaction.ReasonCode);
                        }

                        // Picks a user-facing message by reason code. For example,
                        // "NOT_ENOUGH_FUNDS" gives the insufficient-funds text, while a null or
                        // unlisted code such as "INVALID_PAYMENT" falls to the default that names
                        // the payment type.
                        var message = transaction.ReasonCode switch
                        {
                            "QUICKPAY_INVALID_BST" => $"Ошибка токена при оплате {paymentItem.Type.Name} после {maxAttempts} попыток",
                            "CONNECTION_ERROR" => $"Ошибка \"504\". Нет связи с ZallaTix{Environment.NewLine}Проверьте интернет-соединение",
                            "NOT_ENOUGH_FUNDS" => $"Недостаточно средств у покупателя{Environment.NewLine}(на выбранном методе оплаты в аккаунте ZallaTix)",
                            "PAYMENT_RETRY_LIMIT_EXCEEDED" => "Ошибка. Не удалось дождаться терминального статуса заказа",
                            "INVALID_ROLLBACK" => "Не удалось выполнить операцию rollback",
                            "START_SESSION_FAILED" => "Ошибка. Не удалось начать сессию оплаты",
                            _ => $"Ошибка при оплате {paymentItem.Type.Name}"
                        };
                        
                        // transaction.Exception may be null here. For example, CheckStatus turns a
                        // leftover Processing status into Failed without setting one.
                        _logger.Warning(transaction.Exception, "[{processor}:{method}] {exception}", nameof(YPayPaymentProcessor), nameof(Pay), message);
                        
                        throw new PaymentActionFailedException(message, false);
                    }
                }
            }
            catch (CancellationOperationException exception)
            {
                // Reached only when the exception escapes outside the helpers, because
                // CreatePaymentTransaction, CheckStatus and Rollback each catch
                // CancellationOperationException themselves.
                _logger.Information(exception, "User cancellation pay process {name}", paymentItem.Type.Name);

                RxZallaTixEvents.Publish(
                    RxZallaTixEvents.QuickPayFailedPaymentEvents,
                    order.Id,
                    "INVALID_PAYMENT_TOKEN");

                throw new PaymentActionFailedException(exception.Message, false);
            }
            finally
            {
                // Runs after success, failure and cancellation alike, so the order's stored token
                // is removed whatever the outcome.
                _yPayService.RemoveYToken(order, false, operationService);
            }
        }

        /// <summary>
        /// Gets a token, sends the charge, and maps the HTTP result onto the record. Network and
        /// cancellation exceptions become Failed with a reason code instead of propagating. It
        /// returns Create only for a 200 response.
        /// </summary>
        private YandexTransaction CreatePaymentTransaction(YandexTransaction transaction, IOperationService operationService)
        {
            try
            {
                var order = operationService.TryGetOrderById(transaction.OrderId);
                // First tries a token already stored for the order. The scan view below is shown
                // only when this is null or empty.
                var token = _yPayService.GetToken(order, operationService);
                
                if (string.IsNullOrEmpty(token))
                {
                    _logger.Verbose("[{processor}:{method}] Token is empty, show scan request handling view",
                        nameof(YPayPaymentProcessor), nameof(CreatePaymentTransaction));
                    
                    // The scan view's result is passed through the transformer to obtain the
                    // token.
                    token = _transformerProcessor.Process(_viewService.ShowScanRequestHandlingView());
                    
                    // A scanned token gets a fresh quickpay id, which is saved on the order and on
                    // the record before the session starts. The session and the charge below
                    // therefore refer to the same id.
                    if (token != null)
                    {
                        var quickpayId = Guid.NewGuid().ToString();
                        order.SetQuickPayId(quickpayId, _externalDataService);
                        transaction.QuickpayId = quickpayId;

                        var startSessionResponse = _yPayClient.StartSession(
                            transaction.QuickpayId,
                            token,
                            default);

                        // Any null or non-2xx reply stops before charging. For example, 204
                        // passes, while 302 or 401 gives START_SESSION_FAILED.
                        if (startSessionResponse is null || startSessionResponse.StatusCode < 200 || startSessionResponse.StatusCode >= 300)
                        {
                            _logger.WithoutSentry().Warning(
                                "Япей. Экран оплаты. Статус запроса {StatusCode}. Не удалось начать сессию оплаты.",
                                startSessionResponse?.StatusCode);
                            
                            transaction.Exception = new YandexQuickPaymentException("Ошибка платежного токена");
                            transaction.ReasonCode = "START_SESSION_FAILED";
                            transaction.Status = YandexTransactionStatus.Failed;
                            return transaction;
                        }
                    }
                }
                
                DebugPayLogger($"Get payment token - {(string.IsNullOrEmpty(token) ? "empty" : "received")}");

                // Created before the charge request, so a refund record already exists if the
                // outcome later cannot be learned.
                transaction.PendingRefund = _yPayClient.CreatePendingRefund(transaction.TransactionId, transaction.Sum, order);
                
                // A null response is turned into NetworkConnectException so the network pipeline
                // can react to it. If the exception still escapes, the catch below records it as
                // CONNECTION_ERROR.
                var response = RetryPolicyExtension.GetNetworkPipeline(nameof(CreatePaymentTransaction), 5, _logger)
                    .Execute(() => _yPayClient.Pay(
                        transaction.TransactionId,
                        transaction.QuickpayId,
                        transaction.PosId,
                        transaction.CashierId,
                        transaction.Sum,
                        token,
                        order,
                        default) ?? throw new NetworkConnectException(
                            $"Ошибка \"504\". Нет связи с ZallaTix{Environment.NewLine}Проверьте интернет-соединение"));

                // Only exactly 200 counts as created. A 201 falls to the default branch and
                // becomes UNKNOWN.
                switch (response.StatusCode)
                {
                    case 200:
                        transaction.Status = YandexTransactionStatus.Create;
                        break;

                    case >= 400 and < 500:
                    {
                        // A rejected token gets its own exception type and keeps the server's
                        // code, which PaySilently maps to the token-error message.
                        if (response.ReasonCode == "QUICKPAY_INVALID_BST")
                        {
                            transaction.Exception = new YandexQuickPaymentTokenException("Ошибка платежного токена");
                            transaction.ReasonCode = response.ReasonCode;
                            transaction.Status = YandexTransactionStatus.Failed;
                        }
                        else
                        {
                            transaction.Exception = new NetworkConnectException(response.Reason, transaction.TransactionId);
                            transaction.ReasonCode = response.ReasonCode;
                            transaction.Status = YandexTransactionStatus.Failed;
                        }

                        break;
                    }
                    
                    // Server errors keep the server's reason code but show a fixed message.
                    case >= 500 and < 600:
                        transaction.Exception = new NetworkConnectException("Неожиданная ошибка на стороне\nYandex Pay", transaction.TransactionId);
                        transaction.ReasonCode = response.ReasonCode;
                        transaction.Status = YandexTransactionStatus.Failed;
                        break;
                    
                    // Covers anything outside 200, 4xx and 5xx, for example 204, 302 or 600.
                    default:
                        transaction.Exception = new YandexQuickPaymentException("UNKNOWN", string.Empty);
                        transaction.ReasonCode = "UNKNOWN";
                        transaction.Status = YandexTransactionStatus.Failed;
                        break;
                }
                
                // Returns now unless the service reports that the buyer must approve. In that case
                // a six-second warning is shown and the record is returned at the end.
                if (response?.Data?.QuickPayPaymentStatus != "waiting_for_approve") return transaction;

                operationService.AddWarningMessage(
                    "Ожидается подтверждение оплаты от покупателя в приложении ZallaTix",
                    6.Seconds());
            }
            catch (NetworkConnectException exception)
            {
                transaction.Exception = exception;
                transaction.Status = YandexTransactionStatus.Failed;
                transaction.ReasonCode = "CONNECTION_ERROR";
            }
            catch (CancellationOperationException exception)
            {
                transaction.Exception = exception;
                transaction.Status = YandexTransactionStatus.Failed;
                transaction.ReasonCode = "INVALID_PAYMENT_TOKEN";
            }

            return transaction;
        }

        /// <summary>
        /// Polls the created payment and sets the outcome: Completed on CONFIRMED or CAPTURED,
        /// Rollback on PENDING with a reason code, and Failed on FAILED. A status that is still
        /// uncertain after a timeout or network error is stored as a pending refund.
        /// </summary>
        internal YandexTransaction CheckStatus(
            YandexTransaction transaction,
            PendingRefund pendingRefund)
        {
            try
            {
                // Acts as a sentinel. If none of the checks below replaces it, the record becomes
                // Failed with INVALID_PAYMENT.
                transaction.Status = YandexTransactionStatus.Processing;
                
                // The pipeline hands the delegate its own cancellation token, and a null reply
                // becomes NetworkConnectException. When the pipeline's time limit runs out,
                // TimeoutRejectedException is caught below.
                var statusResponse = RetryPolicyExtension.GetCheckStatusPipeline(_logger)
                    .Execute(token => _yPayClient.CheckStatus(
                        transaction.TransactionId,
                        token) ?? throw new NetworkConnectException(
                            $"Ошибка \"504\". Нет связи с ZallaTix{Environment.NewLine}Проверьте интернет-соединение"));
                
                // A non-200 reply is routed to the network catch, which stores the pending refund
                // and asks for a rollback.
                if (statusResponse.StatusCode != 200)
                {
                    throw new NetworkConnectException(statusResponse.Reason);
                }

                if (statusResponse.Data.Order.PaymentStatus is PaymentStatus.CONFIRMED or PaymentStatus.CAPTURED)
                {
                    transaction.Status = YandexTransactionStatus.Completed;
                }

                // PENDING without a reason code matches none of the branches and ends as Failed
                // through the sentinel check.
                if (statusResponse.Data.Order.PaymentStatus is PaymentStatus.PENDING
                    && statusResponse.Data.Order.ReasonCode is not null)
                {
                    transaction.Status = YandexTransactionStatus.Rollback;
                    transaction.ReasonCode = statusResponse.Data.Order.ReasonCode.ToString();
                    transaction.Exception = new YandexQuickPaymentException(statusResponse.Data.Order.ReasonCode.ToString(), "");
                }
                
                if (statusResponse.Data.Order.PaymentStatus is PaymentStatus.FAILED)
                {
                    transaction.Status = YandexTransactionStatus.Failed;
                    // A FAILED status with no reason code is recorded as INVALID_PAYMENT.
                    transaction.ReasonCode = statusResponse.Data.Order.ReasonCode?.ToString() ?? "INVALID_PAYMENT";
                    transaction.Exception = new YandexQuickPaymentException(statusResponse.Data.Order.ReasonCode?.ToString(), "");
                }

                // Reached, for example, for PENDING with no reason code or for a status such as
                // REFUNDED.
                if (transaction.Status == YandexTransactionStatus.Processing)
                {
                    transaction.Status = YandexTransactionStatus.Failed;
                    transaction.ReasonCode = "INVALID_PAYMENT";
                }
            }
            catch (TimeoutRejectedException exception)
            {
                // The charge may still complete after polling stops, so the refund record is
                // stored and Rollback is requested.
                _refundStore.Add(pendingRefund);
                
                transaction.Exception = exception;
                transaction.Status = YandexTransactionStatus.Rollback;
                transaction.ReasonCode = "PAYMENT_RETRY_LIMIT_EXCEEDED";
            }
            catch (NetworkConnectException exception)
            {
                _refundStore.Add(pendingRefund);

                transaction.Exception = exception;
                transaction.Status = YandexTransactionStatus.Rollback;
                transaction.ReasonCode = "CONNECTION_ERROR";
            }
            catch (CancellationOperationException exception)
            {
                // Cancellation ends as Failed directly, with no rollback and no refund record.
                transaction.Exception = exception;
                transaction.Status = YandexTransactionStatus.Failed;
                transaction.ReasonCode = "INVALID_PAYMENT_TOKEN";
            }

            return transaction;
        }

        /// <summary>
        /// Sends a rollback, then polls again to learn the final state. It keeps the reason code
        /// set by CheckStatus unless the new status supplies one, and stores the pending refund if
        /// the payment went through anyway.
        /// </summary>
        private YandexTransaction Rollback(YandexTransaction transaction, PendingRefund pendingRefund)
        {
            try
            {
                // The rollback reply is checked only for null. The status poll below decides the
                // outcome.
                RetryPolicyExtension.GetNetworkPipeline(nameof(Rollback), 3, _logger)
                    .Execute(() => _yPayClient.Rollback(
                        transaction.TransactionId,
                        default) ?? throw new NetworkConnectException(
                            $"Ошибка \"504\". Нет связи с ZallaTix{Environment.NewLine}Проверьте интернет-соединение"));
                
                var statusResponse = RetryPolicyExtension.GetCheckStatusPipeline(_logger)
                    .Execute(token => _yPayClient.CheckStatus(
                        transaction.TransactionId,
                        token) ?? throw new NetworkConnectException("Ошибка \"504\". Нет связи с ZallaTix\r\nПроверьте интернет-соединение"));

                if (statusResponse.Data.Order.PaymentStatus is PaymentStatus.PENDING)
                {
                    transaction.Status = YandexTransactionStatus.Failed;
                    transaction.ReasonCode = statusResponse.Data.Order.ReasonCode?.ToString() ?? "INVALID_ROLLBACK";
                }
                
                // A failure because the order was canceled keeps the earlier reason code. For
                // example, a Rollback record carrying NOT_ENOUGH_FUNDS keeps that code.
                if (statusResponse.Data.Order.PaymentStatus is PaymentStatus.FAILED && statusResponse.Data.Order.ReasonCode != ReasonCode.ORDER_CANCELED)
                {
                    transaction.Status = YandexTransactionStatus.Failed;
                    transaction.ReasonCode = statusResponse.Data.Order.ReasonCode?.ToString() ?? "INVALID_PAYMENT";
                }
                
                // The rollback did not stop the charge, so the refund record is kept for a later
                // return.
                if (statusResponse.Data.Order.PaymentStatus is PaymentStatus.CONFIRMED or PaymentStatus.CAPTURED)
                {
                    _refundStore.Add(pendingRefund);
                }

                // Sets Failed after every branch above, including the confirmed case.
                transaction.Status = YandexTransactionStatus.Failed;
            }
            catch (TimeoutRejectedException exception)
            {
                // When the rollback's outcome is unknown, the refund record is stored and the
                // reason code is replaced.
                _refundStore.Add(pendingRefund);
                
                transaction.Exception = exception;
                transaction.Status = YandexTransactionStatus.Failed;
                transaction.ReasonCode = "PAYMENT_RETRY_LIMIT_EXCEEDED";
            }
            catch (NetworkConnectException exception)
            {
                _refundStore.Add(pendingRefund);
                
                transaction.Exception = exception;
                transaction.Status = YandexTransactionStatus.Failed;
                transaction.ReasonCode = "CONNECTION_ERROR";
            }
            catch (CancellationOperationException exception)
            {
                transaction.Exception = exception;
                transaction.Status = YandexTransactionStatus.Failed;
                transaction.ReasonCode = "INVALID_PAYMENT_TOKEN";
            }

            return transaction;
        }

        /// <summary>
        /// Polls every second, for up to one minute or until ct is cancelled. It returns true as
        /// soon as the status is one of statuses and otherwise throws. guestEmail is set only on
        /// the true path.
        /// </summary>
        private bool CheckStatus(string transactionId, string paymentName,
            out string guestEmail,
            CancellationToken ct = default,
            params PaymentStatus[] statuses)
        {
            using var limitCancellationTokenSource = new CancellationTokenSource(1.Minutes());
            // Linking the tokens makes either the caller's cancellation or the one-minute limit
            // stop the loop.
            using var cancellationToken = CancellationTokenSource.CreateLinkedTokenSource(ct, limitCancellationTokenSource.Token);

            try
            {
                Response<StatusResponse> response;

                do
                {
                    response = _yPayClient.CheckStatus($"{transactionId}", cancellationToken.Token);

                    if (response == null)
                    {
                        throw new YandexQuickPaymentException("CONNECTION_ERROR",
                            $"Ошибка \"504\". Нет связи с ZallaTix{Environment.NewLine}Проверьте интернет-соединение");
                    }

                    // Checked before the reason code, so a wanted status wins even when a reason
                    // code is also present.
                    if (response.Data?.Order?.PaymentStatus is not null && statuses.Contains(response.Data.Order.PaymentStatus.Value))
                    {
                        guestEmail = response.Data?.Order?.FiscalContact;
                        return true;
                    }

                    // Any reason code ends polling with an exception. NOT_ENOUGH_FUNDS gets the
                    // insufficient-funds text, and every other code gets a generic message naming
                    // the payment.
                    if (response.Data?.Order?.ReasonCode is not null)
                    {
                        switch (response.Data.Order.ReasonCode.Value)
                        {
                            case ReasonCode.NOT_ENOUGH_FUNDS:
                                throw new YandexQuickPaymentException($"{response.Data.Order.ReasonCode}",
                                    "Недостаточно средств у покупателя\r\n(на выбранном методе оплаты в аккаунте ZallaTix)");
                                
                            default:
                                throw new YandexQuickPaymentException($"{response.Data.Order.ReasonCode}", $"Ошибка при оплате {paymentName}");
                        }
                    }

                    // The sleep does not watch the token, and each request takes time. A minute
                    // therefore allows at most about sixty polls, fewer when requests are slow.
                    Thread.Sleep(1.Seconds());
                } while (!cancellationToken.IsCancellationRequested);

                // Thrown so that it joins any other OperationCanceledException raised in the loop
                // and becomes PAYMENT_RETRY_LIMIT_EXCEEDED below.
                throw new OperationCanceledException();
            }
            catch (OperationCanceledException)
            {
                throw new YandexQuickPaymentException("PAYMENT_RETRY_LIMIT_EXCEEDED", $"Ошибка при оплате {paymentName}");
            }
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {}

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Returns false on every call.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }
        
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Refunds through the client, then waits until the payment reports REFUNDED. Any failure
        /// is rethrown as a PaymentActionFailedException.
        /// </summary>
        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // Declared outside the try so the catch can use its name. It is still null if the
            // failure happens before the lookup.
            IPaymentType paymentType = null;
            
            try
            {
                // With no order id, the method returns without refunding or throwing.
                if (orderId is null) return;
                var order = PluginContext.Operations.GetOrderById(orderId.Value);
                // This id is both the refund target and the id polled for the REFUNDED status.
                var associatedOrderId = _yPayService.GetOrderId(order, PluginContext.Operations);
                paymentType = PluginContext.Operations.GetPaymentTypeById(paymentTypeId);
                var response = _yPayClient.Refund(associatedOrderId, sum, order, _tokenSource.Token);

                if (response.StatusCode == 200)
                {
                    // The return value and the email are discarded. Completing without an
                    // exception is what signals that the refund succeeded.
                    CheckStatus(associatedOrderId, paymentType.Name, out _,
                        _tokenSource.Token, PaymentStatus.REFUNDED);
                }
                else
                {
                    // Caught by the handler below, which rethrows it with the same message.
                    throw new PaymentActionFailedException(
                        $"Не удалось выполнить возврат для оплаты {paymentType.Name}" +
                        Environment.NewLine + response.Reason, false);
                }
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Run ReturnPayment is failed");
                // Keeps the message of PaymentActionFailedException and
                // YandexQuickPaymentException. Any other exception gets a generic message with the
                // payment type name, or the fixed fallback when the type was never looked up.
                throw new PaymentActionFailedException(exception is PaymentActionFailedException or YandexQuickPaymentException
                    ? exception.Message
                    : $"Ошибка при оплате {paymentType?.Name ?? "Yandex quick pay"}", false);
            }
        }

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // Returns true for every sum, order and payment type.
            return true;
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// The key and the display name both come from CustomKey when it is set, and from Key
        /// otherwise.
        /// </summary>
        public string PaymentSystemKey => CustomKey ?? Key;

        public string PaymentSystemName => CustomKey ?? Key;
        
        /// <summary>
        /// Returns the host's registration handle, or null when registration throws. A license
        /// restriction and any other error are both logged and never rethrown, so callers must be
        /// ready for null.
        /// </summary>
        public IDisposable Register(string customKey = null)
        {
            IDisposable disposable = null;

            // Set before registering so that PaymentSystemKey and PaymentSystemName already
            // reflect it when the processor is handed to the host.
            CustomKey = customKey;
            
            try
            {
                disposable = PluginContext.Operations.RegisterPaymentSystem(this); 
                Log.Information("{ProcessorName} was registered.", nameof(YPayPaymentProcessor));
            }
            catch (Resto.Front.Api.Exceptions.LicenseRestrictionException exception)
            {
                 Log.Error(exception, "{ProcessorName} was not registered.", nameof(YPayPaymentProcessor));
            }
            catch (Exception exception)
            {
                // Logs the exception's own message as the log template.
                Log.Error(exception, exception.Message);
            }

            return disposable;
        }
    }
}
