/*
 * Pays an order through the plug-in's payment system on a thread-pool task. It adds the QuickPay
 * payment item to the order, then has the front pay the whole order with the credentials given at
 * construction. An exception thrown in the body is logged and returned as a failed Result that
 * carries its message, so it is not rethrown to the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Models.Responses;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Serilog;
using ZallaTix.Sdk.Interfaces;

namespace ZallaTix.Sdk.Services
{
    public class YPayPayment : IYPayPayment
    {
        private readonly ILogger _logger;
        private readonly IOperationService _operationService;
        private readonly IYPayService _yPayService;
        private readonly ICredentials _credentials;

        public YPayPayment(ILogger logger, IOperationService operationService, IYPayService yPayService,
            ICredentials credentials)
        {
            _logger = logger;
            _operationService = operationService;
            _yPayService = yPayService;
            _credentials = credentials;
        }

        /// <summary>
        /// The token only keeps the task from starting; once the body is running, it is not checked
        /// again.
        /// </summary>
        public Task<Result> ProcessPayment(Guid orderId, CancellationToken cancellationToken = default) =>
            Task.Run(() =>
            {
                try
                {
                    var order = _operationService.GetOrderById(orderId);
                    // A false return ends the call here with a failure naming the payment key and
                    // the order number, and PayOrder is never called.
                    if (!_yPayService.AddYPaymentItem(order, _operationService, null))
                        return Result.Failure($"Не удалось добавить оплату {Processors.YPayPaymentProcessor.Key} в заказ {order.Number}");

                    // The order is fetched again after the item is added, so PayOrder receives the
                    // order as it stands after that change rather than the earlier object.
                    _operationService.PayOrder(_operationService.GetOrderById(orderId), true, _credentials);
                    _logger.Information("[{method}] Order {OrderId} is paid", nameof(ProcessPayment), orderId);
                    return Result.Success();
                }
                catch (Exception e)
                {
                    _logger.WithoutSentry().Error(e, "[{method}] Payment of order {OrderId} failed", nameof(ProcessPayment), orderId);
                    return Result.Failure(e.Message);
                }
            }, cancellationToken);
    }
}
