/*
 * Turns a scanned cashierless payment QR code into a paid order. The constructor subscribes to the
 * device service's scans, throttled to 500 ms. Each scan is validated into an order id and
 * payload, and the matching order is found. Its existing payments are then removed, a YPay session
 * is started, a YPay payment item is added and the order is paid. Failures are logged, and several
 * of them also publish a QuickPayFailedPaymentEvents entry with the order id and a PLUGIN code.
 * Dispose ends the scan subscription.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using Newtonsoft.Json;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Serilog;
using ZallaTix.Sdk.Events;
using ZallaTix.Sdk.Interfaces;
using ZallaTix.Sdk.Models;

namespace ZallaTix.Sdk.EventHandlers
{
    [PrecreationAttribute]
    public class CashierlessPaymentHandler : IEventsHandler, IDisposable
    {
        private readonly ILogger _logger;
        private readonly IDeviceService _deviceService;
        private readonly IYPayService _yPayService;
        private readonly IOperationService _operationService;
        private readonly ICredentials _credentials;
        private readonly Func<YPayConfiguration> _configurationFactory;
        private IDisposable _scanSubscription;

        /// <summary>
        /// Each read calls the factory again, so the current configuration is used, for example the
        /// port name logged in OnError.
        /// </summary>
        private YPayConfiguration Configuration => _configurationFactory();

        public CashierlessPaymentHandler(ILogger logger,
                                         IDeviceService deviceService,
                                         IYPayService yPayService,
                                         IOperationService operationService,
                                         Func<YPayConfiguration> configurationFactory,
                                         ICredentials credentials)
        {
            _logger = logger;
            _deviceService = deviceService;
            _yPayService = yPayService;
            _operationService = operationService;
            _configurationFactory = configurationFactory;
            _credentials = credentials;
            // Throttle passes a scan only after 500 ms with no newer one, so a burst keeps just
            // its last scan: scans at 0 and 300 ms deliver only the second, at 800 ms. Callbacks
            // run on an Rx scheduler thread. An error ends the subscription, and nothing here
            // subscribes again.
            _scanSubscription = _deviceService.ScanReceived
                                              .Throttle(TimeSpan.FromMilliseconds(500))
                                              .Subscribe(CashierlessPaymentScanned, OnError);
        }

        public void CashierlessPaymentScanned(string scan)
        {
            _logger.Information("[Оплата без кассира] Отсканирован код: {Scan}", scan);
            var qrData = ValidateScan(scan);
            if (qrData == null)
            {
                _logger.Verbose("[Оплата без кассира] Код не прошел валидацию");
                return;
            }
            
            // Matches either the order id or, for delivery orders, the delivery id; the first
            // match wins.
            var order = _operationService.GetOrders()
                                         .FirstOrDefault(x => (x.Id == qrData.OrderId)
                                                              || (x is IDeliveryOrder id &&
                                                                  id.DeliveryId == qrData.OrderId));
            if (order == null)
            {
                RxZallaTixEvents.Publish(RxZallaTixEvents.QuickPayFailedPaymentEvents, qrData.OrderId,
                                          "PLUGIN.ORDER_NOT_FOUND");
                _logger.Error("[Оплата без кассира] Не найден заказ для оплаты без кассира {Num}:{Id}",
                              qrData.OrderId);
                return;
            }

            _logger.Information("[Оплата без кассира] Найден заказ для оплаты без кассира {Num}:{Id}. {Delivery}",
                                order.Number, order.Id,
                                order is IDeliveryOrder delivery ? $"DeliveryId: {delivery.DeliveryId}" : "Заказ зала");

            // Iterates the payments of the order as first found, but reloads the order before each
            // deletion so each call sees the state left by the previous one.
            foreach (var paymentItem in order.Payments)
            {
                try
                {
                    order = _operationService.TryGetOrderById(order.Id);
                    _operationService.DeletePaymentItem(paymentItem, order, _credentials);
                }
                catch (ConstraintViolationException ex)
                {
                    _logger.Warning(
                        "[Оплата без кассира] Не удалось удалить типы оплаты из заказа, возможно это внешний тип оплаты: {Message}",
                        ex.Message);
                    // A constraint violation is treated as an external payment and retried through
                    // DeleteExternalPaymentItem. An exception from that call is not handled by the
                    // catch below and leaves the method.
                    _operationService.DeleteExternalPaymentItem(paymentItem, order, _credentials);
                }
                catch (Exception ex)
                {
                    // Any other deletion failure stops the flow before a session is started.
                    RxZallaTixEvents.Publish(RxZallaTixEvents.QuickPayFailedPaymentEvents, order.Id,
                                              "PLUGIN.DELETE_PAYMENTS_FAILED");
                    _logger.Error(ex, "[Оплата без кассира] Не удалось удалить типы оплаты из заказа");
                    return;
                }
            }

            // The session starts before the payment item is added; its result is not checked here.
            _yPayService.StartSession(order, qrData.CpqrPayload, _operationService, false, false);

            // Passes no view manager, unlike ScreenChangeHandler, which passes one.
            if (!_yPayService.AddYPaymentItem(order, _operationService, null))
            {
                _logger.Warning("[Оплата без кассира] Не удалось добавить тип оплаты");
                RxZallaTixEvents.Publish(RxZallaTixEvents.QuickPayFailedPaymentEvents, order.Id,
                                          "PLUGIN.ADD_YAPAY_PAYMENT_FAILED");
                return;
            }

            try
            {
                // Reloaded again because adding the payment item changed the order.
                order = _operationService.TryGetOrderById(order.Id);
                _operationService.PayOrder(order, true, _credentials);
            }
            catch (PaymentActionCancelledException ex)
            {
                // Cancelled and failed payment actions are only logged; only other exceptions
                // publish PLUGIN.PAYMENT_FAILED.
                _logger.Error(ex, "[Оплата без кассира] Не удалось оплатить заказ. {Inner}",
                              ex.InnerException?.Message);
            }
            catch (PaymentActionFailedException ex)
            {
                _logger.Error(ex, "[Оплата без кассира] Не удалось оплатить заказ. {Inner}",
                              ex.InnerException?.Message);
            }
            catch (Exception ex)
            {
                RxZallaTixEvents.Publish(RxZallaTixEvents.QuickPayFailedPaymentEvents, order.Id,
                                          "PLUGIN.PAYMENT_FAILED");
                _logger.Error(ex, "[Оплата без кассира] Не удалось оплатить заказ. {Inner}",
                              ex.InnerException?.Message);
            }
        }

        /// <summary>
        /// Returns the parsed QR or null. For example,
        /// cpqr:{"order_id":"&lt;guid&gt;","cpqr_payload":"x"} loses its prefix and parses. The
        /// prefix check is case-sensitive, so CPQR: is rejected. An empty order id or a blank
        /// payload also gives null. A null scan throws inside the try, so it is logged and yields
        /// null.
        /// </summary>
        private CashierlessQr ValidateScan(string scan)
        {
            try
            {
                if (scan.StartsWith("cpqr:"))
                    scan = scan.Substring("cpqr:".Length);
                else
                    return null;

                var qr = scan.GetObjectFromJson<CashierlessQr>();
                if (qr == null || qr.OrderId == Guid.Empty)
                    return null;

                if (string.IsNullOrWhiteSpace(qr?.CpqrPayload))
                    return null;

                return qr;
            }
            catch (Exception e)
            {
                // Once the prefix has been stripped, the logged scan is only the JSON part.
                _logger.Error(e, "Failed to validate scan: {Scan}", scan);
                return null;
            }
        }

        private void OnError(Exception ex)
        {
            _logger.WithoutSentry().Warning("Failed to connect to the scanner for port {0}",
                                            Configuration.SerialPortName);
        }

        public void Dispose()
        {
            _scanSubscription?.Dispose();
        }

        /// <summary>
        /// JSON shape of the scanned payload, with snake_case keys.
        /// </summary>
        private class CashierlessQr
        {
            [JsonProperty("order_id")]
            public Guid OrderId { get; set; }

            [JsonProperty("cpqr_payload")]
            public string CpqrPayload { get; set; }
        }
    }
}
