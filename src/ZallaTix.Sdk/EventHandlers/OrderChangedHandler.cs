/*
 * Sends customer contact details to the YPay client once an order is closed. Order change
 * notifications are grouped per order id and throttled per group, and an order is handled only if
 * it is closed at the end of a burst. A handled order gets a flag in its external data, and
 * flagged orders are skipped, so later changes to a closed order do not send again. Contact data
 * comes first from JSON stored in the order's external data and, failing that, from the order's
 * customers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models.CacheOptions;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Serilog;
using ZallaTix.Sdk.Extensions;
using ZallaTix.Sdk.Interfaces;
using ZallaTix.Sdk.Models;
using ZallaTix.Sdk.Services;

namespace ZallaTix.Sdk.EventHandlers
{
    [PrecreationAttribute]
    public class OrderChangedHandler : IEventsHandler, IDisposable
    {
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        private readonly ILogger _logger;
        private readonly IYPayClient _yPayClient;
        private readonly IOperationService _operationService;
        private readonly IExternalDataService _externalDataService;

        public OrderChangedHandler(INotificationService notificationService, IOperationService operationService,
                                   Serilog.ILogger logger, IYPayClient client,
                                   IExternalDataService externalDataService)
        {
            _logger = logger;
            _yPayClient = client;
            _operationService = operationService;
            _externalDataService = externalDataService;
            
            // Example: changes to one order at 0, 0.4 and 0.8 s give a single event once the
            // 1.Seconds() window has passed after the last change; other orders throttle
            // independently. The filter runs after the throttle, so the last change in a burst
            // must show Closed. GroupBy keeps a group for every order id seen while subscribed.
            notificationService.OrderChanged.WhereNotNull()
                               .GroupBy(q => q.Entity.Id)
                               .SelectMany(order => order.Throttle(1.Seconds()))
                               .Where(q => q.Entity.Status.Equals(OrderStatus.Closed))
                               .Subscribe(OrderChangeHandle)
                               .DisposeWith(_disposables);
        }

        private void OrderChangeHandle(EntityChangedEventArgs<IOrder> args)
        {
            if (!string.IsNullOrWhiteSpace(
                    _externalDataService.TryGetOrderExternalData(YPayService.IsSendClientInformationKey, args.Entity)))
                return;

            // SendIikoClient runs only when the stored JSON is missing or sending it failed.
            if (SendExtClient(args.Entity))
                return;

            SendIikoClient(args.Entity);
        }
        
        private bool SendExtClient(IOrder order)
        {
            try
            {
                var data = _externalDataService.TryGetOrderExternalData(YPayService.ClientInformationKey, order);

                if (string.IsNullOrWhiteSpace(data))
                    return false;

                var info = data.GetObjectFromJson<ClientInformation>();

                // Blocks until the send completes. A null info throws here and is logged, so the
                // method returns false and the customer path runs.
                _yPayClient.SendClientInfo(info.Phone, info.Email, info.Code).ConfigureAwait(false).GetAwaiter().GetResult();

                // The flag stores "True"; any non-blank value blocks later sends.
                _externalDataService.SetOrderExternalData(YPayService.IsSendClientInformationKey, true.ToString(), order);

                return true;
            }
            catch (Exception e)
            {
                _logger.WithoutSentry().Warning(e, "[{method}] Send client information", "SendExtClient");
                return false;
            }
        }

        private bool SendIikoClient(IOrder order)
        {
            // With no customers no flag is written, so a later closed-order change checks again.
            if (!order.CustomerIds.Any())
                return false;
        
            _logger.Verbose("[{method}] Order {number} with {count} client is closed", "SendIikoClient", order.Number,
                            order.CustomerIds.Count());

            foreach (var customerId in order.CustomerIds)
            {
                try
                {
                    // A missing client or a failed send is logged for that customer, and the loop
                    // continues.
                    var client = _operationService.TryGetClientById(customerId) ??
                                 throw new KeyNotFoundException("Client iiko with id {id} not found");

                    _yPayClient.SendClientInfo(client.GetPhone(), client.GetEmail()).ConfigureAwait(false)
                               .GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    _logger.WithoutSentry().Warning(e, "[{method}] Get client info with id {id} is failed",
                                                    "SendIikoClient", customerId);
                }
            }
            
            // Set after the loop even when some customers failed, so those customers are not
            // retried.
            _externalDataService.SetOrderExternalData(YPayService.IsSendClientInformationKey, true.ToString(), order);
            
            return true;
        }

        public void Dispose()
        {
            _disposables?.Dispose();
        }
    }
}
