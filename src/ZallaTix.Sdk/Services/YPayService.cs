/*
 * Links a payment token (CpqrPayload) to a front-system order and later turns it into an external
 * payment item for the unpaid remainder. Start registers three external operations, and their
 * callbacks route to StartSession, RemoveYToken and AddExternalClientInfo, each of which records
 * its result as order external data under the key constants below. StartSession checks the token
 * with the remote client, stores a fresh order reference, optionally attaches a loyalty client and
 * saves the serialised YPayData. AddYPaymentItem reads that data back, finds the payment type
 * through a cached lookup, removes an earlier item of that type and adds one item for the
 * remaining sum. Orders are re-read by id before edits, and edits run through
 * RetryIfEntityModified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using LazyCache;
using Newtonsoft.Json;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Extensions.Operations;
using Plugin.Sdk.Interfaces;
using Polly;
using Polly.Retry;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using Serilog;
using ZallaTix.Sdk.Exceptions;
using ZallaTix.Sdk.Extensions;
using ZallaTix.Sdk.Interfaces;
using ZallaTix.Sdk.Models;
using ZallaTix.Sdk.Processors;
using ILogger = Serilog.ILogger;

namespace ZallaTix.Sdk.Services
{
    /// <summary>
    /// Keeps no per-order state in fields: everything about an order lives in its external data.
    /// Between calls only the operation registrations in _disposables and the cached payment type
    /// id persist.
    /// </summary>
    public class YPayService : IYPayService, IDisposable
    {
        private readonly ILogger _logger;
        private readonly IExternalDataService _externalDataService;
        private readonly IOperationService _operationService;
        private readonly IYPayClient _yPayClient;
        private readonly IAppCache _appCache;
        private readonly Resto.Front.Api.Data.Security.ICredentials _credentials;
        private readonly IYPayViewService _viewService;
        /// <summary>
        /// Holds the three registrations made in Start. Dispose releases them.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        /// <summary>
        /// StartSession writes YPayData.ToString() here, and GetYPayData and GetToken parse it with
        /// JsonConvert, so that text must be JSON the deserializer accepts. RemoveYToken overwrites
        /// it with an empty string, which GetYPayData treats as no data.
        /// </summary>
        public const string YPayDataKey = "sdk.YPayData";
        /// <summary>
        /// Written by AddYOrderId and read back unchanged by GetOrderId.
        /// </summary>
        public const string YPayOrderIdKey = "sdk.YPayOrderId";
        /// <summary>
        /// Set to "True" (the text of true.ToString()) by ShowPaymentConfirmView once the confirm
        /// view has returned.
        /// </summary>
        public const string UseYPayAttributeKey = "sdk.UseYPayAttribute";
        /// <summary>
        /// Written by AddExternalClientInfo with the text of ClientInformation.ToString().
        /// </summary>
        public const string ClientInformationKey = "sdk.ClientInformation";
        public const string IsSendClientInformationKey = "sdk.IsSendClientInformation";
        /// <summary>
        /// Operation names are registered under ServiceName in Start, so external callers must send
        /// these exact strings.
        /// </summary>
        public const string AddTokenOperationName = "AddTokenToOrder";
        public const string RemoveTokenOperationName = "RemoveTokenToOrder";
        public const string SendClientInformationOperationName = "SendClientInformation";
        public const string ServiceName = "YandexQuickPay";

        public YPayService(ILogger logger, IExternalDataService externalDataService,
            IOperationService operationService, IAppCache appCache, IYPayClient yPayClient,
            IYPayViewService yPayViewService, Resto.Front.Api.Data.Security.ICredentials credentials)
        {
            this._logger = logger;
            _externalDataService = externalDataService;
            this._operationService = operationService;
            this._yPayClient = yPayClient;
            this._appCache = appCache;
            this._viewService = yPayViewService;
            this._credentials = credentials;
        }


        /// <summary>
        /// When operationService is null, falls back to the injected service. Missing or unparsable
        /// data becomes a CancellationOperationException, so AddYPaymentItem handles it in its
        /// cancellation branch rather than as an unexpected error.
        /// </summary>
        public void ShowPaymentConfirmView(IOrder order, IOperationService operationService = null)
        {
            operationService ??= this._operationService;

            var data = GetYPayData(order, operationService)
                       ?? throw new CancellationOperationException("not fount payment data");
            
            // The view is shown only when a payload exists and the flag is on. The attribute is
            // written after the view returns, so if the view throws, the attribute stays unset.
            if (!string.IsNullOrWhiteSpace(data.CpqrPayload) && data.IsShowNotificationBeforeAddPayment)
            {
                _viewService.ShowPaymentConfirmView();
                this._externalDataService.SetOrderExternalData(UseYPayAttributeKey, true.ToString(), order);
            }
        }

        /// <summary>
        /// Never throws. It returns null both for blank stored data and for any read or parse
        /// failure, so callers cannot tell the two cases apart.
        /// </summary>
        private YPayData GetYPayData(IOrder order, IOperationService operationService)
        {
            try
            {
                var yPayData = this._externalDataService.TryGetOrderExternalData(YPayDataKey, order);
                if (string.IsNullOrWhiteSpace(yPayData))
                {
                    _logger.Information($"Getting {nameof(YPayData)} is skipped. not fount payment data");
                    return null;
                }
                

                return JsonConvert.DeserializeObject<YPayData>(yPayData);
            }
            catch (Exception e)
            {
                _logger.WithoutSentry().Error(e, $"Error while getting {nameof(YPayData)}");
                return null;
            }
        }

        /// <summary>
        /// Re-reads the order by id so the external data comes from the current order state. Only
        /// the payload string is returned, and any failure yields null.
        /// </summary>
        public string GetToken(IOrder order, IOperationService operationService)
        {
            try
            {
                order = operationService.TryGetOrderById(order.Id);
                var yPayData = this._externalDataService.TryGetOrderExternalData(YPayDataKey, order);
                return yPayData is null ? null : JsonConvert.DeserializeObject<YPayData>(yPayData).CpqrPayload;
            }
            catch (Exception e)
            {
                _logger.WithoutSentry().Error(e, $"Error while getting {nameof(YPayData)}");
                return null;
            }
        }

        /// <summary>
        /// Convenience overload: builds YPayData for this order with automatic payment adding
        /// switched on, then passes tryCheckin through unchanged.
        /// </summary>
        public bool StartSession(IOrder order, string cpqrPayload, IOperationService operationService,
            bool showNotificationBeforeAddPayment = true, bool tryCheckin = false)
        {
            return StartSession(new YPayData()
            {
                OrderId = order.Id, IsAddPaymentAutomatically = true,
                IsShowNotificationBeforeAddPayment = showNotificationBeforeAddPayment, CpqrPayload = cpqrPayload
            }, operationService, tryCheckin);
        }

        public bool StartSession(YPayData data, IOperationService operationService, bool tryCheckin = false)
        {
            // The payload must begin with the case-sensitive prefix "YAQR". A null payload makes
            // the comparison null != true, so it is rejected the same way as "yaqr12" or "ABC".
            if (data is not null && data.CpqrPayload?.StartsWith("YAQR") != true)
            {
                _logger.WithoutSentry()
                    .Warning("Неверный формат cpqr: {cpqr}. Сессия оплаты не будет открыта.", data?.CpqrPayload);
                return false;
            }
            
            try
            {
                // A new GUID is generated on every call and sent to the remote client. It is
                // stored with SetQuickPayId only after success, so each successful session
                // replaces the previous reference.
                var orderReference = Guid.NewGuid().ToString();
                var response = this._yPayClient.StartSession(orderReference, data.CpqrPayload);
                // Only 2xx codes are accepted: 204 passes, while 302 and a null response fail.
                // Nothing has been written to the order at that point, so the earlier token data
                // stays in place.
                if (response == null || response.StatusCode < 200 || response.StatusCode >= 300)
                {
                    _logger.WithoutSentry()
                        .Warning("Япей. Статус запроса {StatusCode}. Не удалось начать сессию оплаты.",
                            response?.StatusCode);
                    return false;
                }

                var order = operationService.TryGetOrderById(data.OrderId);
                // Runs before the optional check-in, which may set a new token client id through
                // SetTokenClientId.
                order.ClearTokenClientId(_externalDataService);

                // Only the last ten characters are logged. Math.Max keeps short payloads valid:
                // for a length of 6 the start index is 0 and the whole value is shown.
                _logger.Information(
                    $"Adding {nameof(YPayData)} for order {order.Number}. set payment token - [****{data.CpqrPayload.Substring(Math.Max(0, data.CpqrPayload.Length - 10))}]");

                // CheckinFromSession catches its own exceptions, so a failed check-in never
                // prevents the session data from being saved below.
                if (tryCheckin)
                    CheckinFromSession(response.Data, order, operationService);

                order.SetQuickPayId(orderReference, _externalDataService);

                // Written last. An exception in any earlier step is caught below and returns
                // false, and this key still holds its previous value.
                this._externalDataService.SetOrderExternalData(YPayDataKey, data.ToString(), order);
                return true;
            }
            catch (Exception e)
            {
                _logger.WithoutSentry().Error(e, $"Error while adding {nameof(YPayData)}");
                return false;
            }
        }

        /// <summary>
        /// Loyalty value selection: MerchantPayload wins whenever it is non-null. Otherwise the
        /// first non-blank id across all Loyalty entries is used, skipping null entries and null id
        /// lists. Never throws to the caller.
        /// </summary>
        private void CheckinFromSession(StartSessionResponse response, IOrder order, IOperationService operationService)
        {
            try
            {
                order = operationService.TryGetOrderById(order.Id);
                
                // Example: MerchantPayload null and Loyalty = [{LoyaltyIds=null}, {LoyaltyIds=["",
                // "123"]}] gives "123". A non-null but empty MerchantPayload still wins over the
                // list and then leads to the skip below.
                var loyaltyValue = response.MerchantPayload
                                   ?? response.Loyalty?.Where(x => x?.LoyaltyIds != null)
                                       .SelectMany(x => x.LoyaltyIds)
                                       .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));

                if (string.IsNullOrWhiteSpace(loyaltyValue))
                {
                    _logger.Information("Данные лояльности отсутствуют. Чекин пропущен");
                    return;
                }
                
                // TryAddUser rethrows its failures, and the catch at the end of this method
                // absorbs them.
                TryAddUser(loyaltyValue, order, operationService);

                // The order is read again because the client was added through another snapshot.
                // Only the first customer id is bound to the token, and Guid.Empty is ignored.
                order = operationService.TryGetOrderById(order.Id);
                var clientId = order?.CustomerIds?.FirstOrDefault();
                if (clientId.HasValue && clientId.Value != Guid.Empty)
                {
                    order.SetTokenClientId(clientId.Value.ToString(), _externalDataService);
                    _logger.Information("К токену оплаты привязан клиент {ClientId}", clientId.Value);
                }
            }
            catch (Exception e)
            {
                _logger.WithoutSentry().Error(e, "Error while checking in from session");
            }
        }

        /// <summary>
        /// A client that cannot be found is not an error; the method just returns. Failures while
        /// adding post an error message to the operation service and are rethrown to
        /// CheckinFromSession.
        /// </summary>
        private void TryAddUser(string loyaltyValue, IOrder order, IOperationService operationService)
        {
            _logger.Debug("Сработал метод {FuncName} для заказа {Num}:{Id}", nameof(TryAddUser), order.Number,
                order.Id);
            try
            {
                operationService ??= _operationService;
                var client = GetIIkoClient(loyaltyValue, operationService);
                if (client is null)
                {
                    _logger.Information("Клиент с лояльностью {LoyaltyValue} не найден в iiko. Чекин пропущен",
                        loyaltyValue);
                    return;
                }

                // Re-read after the lookup so AddGuestToOrder starts from the current order
                // revision.
                order = operationService.TryGetOrderById(order.Id);
                AddGuestToOrder(order, client, operationService);
            }
            catch (Exception)
            {
                operationService.AddErrorMessage("Не удалось добавить клиента к заказу");
                throw;
            }
        }

        /// <summary>
        /// First tries a direct add on a fresh order. If the order is held by another editor
        /// (EntityAlreadyInUseException), the add is repeated through TryEditCurrentOrder with the
        /// operation service and order that call provides. Errors are logged and rethrown.
        /// </summary>
        private void AddGuestToOrder(IOrder order, IClient client, IOperationService operationService)
        {
            try
            {
                try
                {
                    order = operationService.GetOrderById(order.Id);
                    AddClientToOrder(operationService, order, client);
                }
                catch (EntityAlreadyInUseException)
                {
                    operationService.TryEditCurrentOrder((args) =>
                    {
                        // The outer order variable is refreshed inside the callback, so the debug
                        // log below reports the order as read through the edit's operation
                        // service.
                        order = args.os.TryGetOrderById(order.Id);
                        AddClientToOrder(args.os, args.order, client);
                        order = args.os.TryGetOrderById(order.Id);
                    });
                }

                _logger.Debug(
                    "Гость [Name: {Name}, Main phone: {Phone}, Card: {Card}] был успешно физически добавлен в заказ {Num}:{Id}",
                    client?.Name, client?.Phones?.FirstOrDefault(x => x.IsMain)?.Value, client?.CardNumber,
                    order.Number, order.Id);
            }
            catch (Exception e)
            {
                _logger?.WithoutSentry().Error(e, e.Message);
                throw;
            }
        }

        /// <summary>
        /// A false result from the platform is only logged as a warning, not thrown, so callers
        /// carry on as if the add had completed.
        /// </summary>
        private void AddClientToOrder(IOperationService os, IOrder order, IClient client)
        {
            if (os.AddClientToOrder(order, client, _credentials))
            {
                _logger.Information("[CPQR] В заказ {Num}:{Id} был добавлен гость: {@Client}", order.Number,
                    order.Id, client);
            }
            else
            {
                _logger.Warning("[CPQR] В заказ {Num}:{Id} не удалось добавить гостя: {@Client}",
                    order.Number, order.Id, client);
            }
        }

        /// <summary>
        /// Tries the value as a phone number first. If no client matches, it falls back to an exact
        /// card-number search and takes the first hit. Returns null when neither lookup finds a
        /// client.
        /// </summary>
        private IClient GetIIkoClient(string loyaltyValue, IOperationService operationService)
        {
            var client = operationService.TryGetClientByPhone(loyaltyValue, _credentials);
            client ??= operationService.SearchClients(loyaltyValue, _credentials, SearchType.Equals,
                ClientFields.CardNumber).FirstOrDefault();

            return client;
        }

        /// <summary>
        /// The stored token is blanked before anything else, so even when removing the payment item
        /// fails and false is returned, YPayDataKey is already empty. If no payment type is
        /// configured (null id), item removal is skipped and the result is true.
        /// </summary>
        public bool RemoveYToken(IOrder order, bool removePaymentItem, IOperationService operationService)
        {
            try
            {
                this._externalDataService.SetOrderExternalData(YPayDataKey, "", order);

                if (removePaymentItem)
                {
                    var paymentTypeId = GetPaymentId(operationService);
                    if (paymentTypeId is not null && !RemoveYandexQuicPayment(paymentTypeId.Value, order, operationService)) return false;
                }

                _logger.Information($"Remove {nameof(YPayData)} for order {order.Number}.");
                return true;
            }
            catch (Exception e)
            {
                _logger.WithoutSentry().Error(e, $"Error while removing {nameof(YPayData)} for order {{orderNum}}",
                    order.Number);
                return false;
            }
        }

        /// <summary>
        /// Resolves the order by id through the injected operation service, then delegates to the
        /// overload above.
        /// </summary>
        public bool RemoveYToken(Guid orderId, bool removePaymentItem, IOperationService operationService)
        {
            var order = this._operationService.TryGetOrderById(orderId);
            return RemoveYToken(order, removePaymentItem, operationService);
        }

        /// <summary>
        /// Removes at most one item, the first payment of the given type, and returns true when
        /// none exists. Inside the retry, DeletePaymentItem is tried first; on
        /// ConstraintViolationException it falls back to DeleteExternalPaymentItem. Any failure
        /// that escapes the retry returns false.
        /// </summary>
        private bool RemoveYandexQuicPayment(Guid paymentId, IOrder order, IOperationService operationService)
        {
            order = operationService.GetOrderById(order.Id);

            // This check outside the retry avoids entering the retry policy at all when there is
            // nothing to remove.
            IPaymentItem paymentItem =
                order.Payments.FirstOrDefault(q => q.Type.Id.Equals(paymentId));

            if (paymentItem == null)
                return true;
            try
            {
                RetryIfEntityModified(() =>
                {
                    // Each attempt re-reads the order, because a retry only follows
                    // EntityModifiedException, which means the held snapshot was stale.
                    order = operationService.GetOrderById(order.Id);
                    paymentItem = order.Payments.FirstOrDefault(q => q.Type.Id.Equals(paymentId));
                    if (paymentItem == null)
                        return;
                    try
                    {
                        operationService.DeletePaymentItem(paymentItem, order, this._credentials);
                    }
                    catch (ConstraintViolationException)
                    {
                        // The fallback re-reads again and exits quietly if the item has
                        // disappeared in the meantime.
                        order = operationService.GetOrderById(order.Id);
                        paymentItem = order.Payments.FirstOrDefault(q => q.Type.Id.Equals(paymentId));

                        if (paymentItem == null)
                            return;

                        operationService.DeleteExternalPaymentItem(paymentItem, order, this._credentials);
                    }

                    _logger.Information("Remove old payment {name} item", paymentItem.Type.Name);
                });
                return true;
            }
            catch (ConstraintViolationException e)
            {
                _logger.WithoutSentry()
                    .Error(e, "Не удалось удалить оплату YaPay из заказа {Number}: {ErMsg}", order.Number,
                        e.Message);
                return false;
            }
            catch (Exception ex)
            {
                _logger.WithoutSentry()
                    .Error(ex, "Не удалось удалить оплату YaPay из заказа {Number}: {ErMsg}", order.Number,
                        ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Adds up every item of that type: items of 100 and 50 give 150, and no items give 0.
        /// </summary>
        private decimal GetYandexPaymentSum(IOrder order, Guid paymentId)
        {
            return order.Payments.Where(q => q.Type.Id.Equals(paymentId)).Sum(q => q.Sum);
        }

        /// <summary>
        /// Cached under one application-wide key. A type whose payment system key equals
        /// YPayPaymentProcessor.Key is cached for (1).Days(). A missing type or a lookup error
        /// caches null for only (1).Seconds(), so configuration added later is found almost at
        /// once. With no cache the result is null.
        /// </summary>
        private Guid? GetPaymentId(IOperationService operationService)
        {
            operationService ??= _operationService;

            return this._appCache?.GetOrAdd("YPayPaymentId", entry =>
            {
                try
                {
                    IPaymentType paymentType = null;
                    IReadOnlyList<IPaymentType> paymentTypes = operationService.GetPaymentTypes();
                    // With an empty list, paymentType stays null and the short expiry is used.
                    if (paymentTypes.Any())
                    {
                        paymentType = paymentTypes.FirstOrDefault(q =>
                            operationService.GetPaymentSystemKey(q) == YPayPaymentProcessor.Key);
                    }

                    entry.AbsoluteExpirationRelativeToNow = paymentType is null ? (1).Seconds() : (1).Days();

                    return paymentType?.Id;
                }
                catch (Exception e)
                {
                    _logger?.WithoutSentry().Error(e, "Error while getting payment id");
                    entry.AbsoluteExpirationRelativeToNow = (1).Seconds();
                    return null;
                }
            });
        }

        /// <summary>
        /// Returns true only when a new payment item was actually submitted. Missing data, a
        /// cancellation, a constraint violation or any other error all end in false. Only the last
        /// case shows a popup, and the cancellation case also removes any existing item of the
        /// type.
        /// </summary>
        public bool AddYPaymentItem(IOrder order, IOperationService operationService, IViewManager viewManager)
        {
            IPaymentType paymentType = null;
            try
            {
                _logger.Information("[{method}] Start. OrderId={OrderId}, Number={Number}", nameof(AddYPaymentItem), order?.Id, order?.Number);

                order = operationService.GetOrderById(order.Id);
                _logger.Information("[{method}] Order state: ResultSum={ResultSum}, PaymentsSum={PaymentsSum}, PaymentsCount={PaymentsCount}",
                    nameof(AddYPaymentItem), order.ResultSum, order.Payments.Sum(s => s.Sum), order.Payments.Count);
                var data = GetYPayData(order, operationService);
                if (data == null)
                {
                    _logger.Warning("[{method}] Exit: YPayData is null for order [{Number}:{OrderId}]", nameof(AddYPaymentItem), order.Number, order.Id);
                    // Thrown on purpose so that the ArgumentNullException handler below returns
                    // false without the error popup.
                    throw new ArgumentNullException(nameof(data));
                }
                _logger.Information("[{method}] YPayData: IsAddPaymentAutomatically={IsAdd}, IsShowNotificationBeforeAddPayment={IsShow}, HasCpqrPayload={HasPayload}",
                    nameof(AddYPaymentItem), data.IsAddPaymentAutomatically, data.IsShowNotificationBeforeAddPayment, !string.IsNullOrWhiteSpace(data.CpqrPayload));

                if (string.IsNullOrWhiteSpace(data.CpqrPayload))
                {
                    _logger.Information("[{method}] Exit: CpqrPayload is empty", nameof(AddYPaymentItem));
                    return false;
                }

                if (!data.IsAddPaymentAutomatically)
                {
                    _logger.Information("[{method}] Exit: IsAddPaymentAutomatically=false", nameof(AddYPaymentItem));
                    return false;
                }

                var paymentTypeId = GetPaymentId(operationService);
                _logger.Information("[{method}] Payment type id resolved: {PaymentId}", nameof(AddYPaymentItem), paymentTypeId);
                // A plain Exception reaches the last handler, so the operator sees this message in
                // the popup.
                if (paymentTypeId is null)
                    throw new Exception("Не настроен тип оплаты для быстрой оплаты Yandex.pay");

                if (data.IsShowNotificationBeforeAddPayment)
                {
                    _logger.Information("[{method}] Showing payment confirm view before add", nameof(AddYPaymentItem));
                    // A CancellationOperationException from here leaves before any item is added
                    // and is handled by the cancellation branch.
                    ShowPaymentConfirmView(order, operationService);
                }

                paymentType = operationService.GetPaymentTypeById(paymentTypeId.Value);
                // Any earlier item of this type is replaced rather than topped up. Example:
                // ResultSum 1000, an item of this type for 300 and another payment for 200 → the
                // 300 item is removed and 800 is added.
                if (GetYandexPaymentSum(order, paymentType.Id) > decimal.Zero)
                {
                    _logger.Information("[{method}] YaPay payment already in order, deleting before re-add. Type={PaymentName}:{PaymentId}, Sum={Sum}",
                        nameof(AddYPaymentItem), paymentType.Name, paymentType.Id, GetYandexPaymentSum(order, paymentType.Id));
                    if (!RemoveYandexQuicPayment(paymentType.Id, order, operationService))
                    {
                        _logger.Warning("[{method}] Exit: failed to remove existing YaPay payment", nameof(AddYPaymentItem));
                        return false;
                    }
                }

                order = operationService.GetOrderById(order.Id);
                var remainder = order.ResultSum - order.Payments.Sum(s => s.Sum);
                _logger.Information("[{method}] After delete (if any): ResultSum={ResultSum}, PaymentsSum={PaymentsSum}, Remainder={Remainder}",
                    nameof(AddYPaymentItem), order.ResultSum, order.Payments.Sum(s => s.Sum), remainder);
                // An order already covered by other payments, say ResultSum 500 with 500 paid,
                // gets no new item and returns false.
                if (remainder <= decimal.Zero)
                {
                    _logger.Information("[{method}] Exit: remainder is {Remainder}, skip add", nameof(AddYPaymentItem), remainder);
                    return false;
                }

                var added = false;
                // The remainder is recomputed on every attempt, because a retry means the order
                // changed and its payments may differ.
                RetryIfEntityModified(() =>
                {
                    order = operationService.GetOrderById(order.Id);
                    remainder = order.ResultSum - order.Payments.Sum(s => s.Sum);
                    _logger.Information("[{method}] Before SubmitChanges: ResultSum={ResultSum}, PaymentsSum={PaymentsSum}, Remainder={Remainder}",
                        nameof(AddYPaymentItem), order.ResultSum, order.Payments.Sum(s => s.Sum), remainder);
                    if (remainder <= decimal.Zero)
                    {
                        _logger.Information("[{method}] Skip SubmitChanges: remainder {Remainder} <= 0", nameof(AddYPaymentItem), remainder);
                        return;
                    }
                    // Adding the stub and setting its sum are sent together in one SubmitChanges
                    // call.
                    var session = operationService.CreateEditSession();

                    var itemAdditionalData = new ExternalPaymentItemAdditionalData
                        { CustomData = Guid.NewGuid().ToString() };
                    var newPaymentItemStub = session.AddExternalPaymentItem(remainder, false,
                        itemAdditionalData, null, paymentType, order);
                    session.ChangePaymentItemSum(remainder, decimal.Zero, remainder, newPaymentItemStub, order);
                    operationService.SubmitChanges(session, this._credentials);
                    // Set only after SubmitChanges returns. If the remainder check inside the
                    // lambda skips the submit, the result is false.
                    added = true;
                    _logger.Information("[{method}] Payment {PaymentName} with sum {Remainder} is added", nameof(AddYPaymentItem), paymentType.Name, remainder);
                });
                if (!added)
                {
                    _logger.Warning("[{method}] Exit: payment was not added", nameof(AddYPaymentItem));
                    return false;
                }
                _logger.Information("[{method}] Exit: success", nameof(AddYPaymentItem));
                return true;
            }
            catch (CancellationOperationException e)
            {
                _logger.WithoutSentry().Information("[{method}] Exit: user cancelled. Payment={Payment}, Message={Message}",
                    nameof(AddYPaymentItem), YPayPaymentProcessor.Key, e.Message);

                var paymentTypeId = GetPaymentId(operationService);
                paymentType = operationService.GetPaymentTypeById(paymentTypeId.Value);
                if (GetYandexPaymentSum(order, paymentType.Id) > decimal.Zero)
                {
                    _logger.Information("[{method}] YaPay payment already in order, deleting before re-add. Type={PaymentName}:{PaymentId}, Sum={Sum}",
                        nameof(AddYPaymentItem), paymentType.Name, paymentType.Id, GetYandexPaymentSum(order, paymentType.Id));
                    if (!RemoveYandexQuicPayment(paymentType.Id, order, operationService))
                    {
                        _logger.Warning("[{method}] Exit: failed to remove existing YaPay payment", nameof(AddYPaymentItem));
                    }
                }

                return false;
            }
            catch (ConstraintViolationException exc)
            {
                _logger.WithoutSentry().Error(exc, "[{method}] Exit: ConstraintViolation while adding {Payment}",
                    nameof(AddYPaymentItem), YPayPaymentProcessor.Key);
                return false;
            }
            catch (ArgumentNullException e)
            {
                _logger.WithoutSentry().Error(e, "[{method}] Exit: YPayData not found for order [{Number}]", nameof(AddYPaymentItem), order?.Number);
                return false;
            }
            catch (Exception ex)
            {
                viewManager?.ShowOkPopup("Добавление оплаты ZallaTix",
                    "При добавлении " + (paymentType?.Name ?? YPayPaymentProcessor.Key) + " произошла ошибка:\r\n" +
                    ex.Message);

                _logger.WithoutSentry().Error(ex, "[{method}] Exit: unexpected error while adding {Payment}",
                    nameof(AddYPaymentItem), YPayPaymentProcessor.Key);
                return false;
            }
        }
        
        /// <summary>
        /// Polly retries only EntityModifiedException, so the default of 3 allows up to four runs
        /// in total. Any other exception, and the fourth EntityModifiedException, reaches the
        /// caller.
        /// </summary>
        private void RetryIfEntityModified(Action actionToExecute, int retryCount = 3)
        {
            var policy = Policy.Handle<EntityModifiedException>().Retry(retryCount,
                (ex, retryAttempt) => _logger.Information(
                    "Попытка {RetryAttempt} выполнить метод {Method} не удалась, ошибка: {ErrorMessage}", retryAttempt,
                    nameof(actionToExecute), ex.Message));
            policy.Execute(actionToExecute);
        }

        /// <summary>
        /// Resolves the remote order id from the transaction and order ids, stores it under
        /// YPayOrderIdKey and returns it. Any failure returns null and stores nothing.
        /// </summary>
        public string AddYOrderId(IOrder order, Guid transactionId, IOperationService operationService)
        {
            try
            {
                order = this._operationService.TryGetOrderById(order.Id);
                var orderId = this._yPayClient.GetTransactionId(transactionId, order.Id);
                _logger.Information(
                    $"Adding {nameof(YPayOrderIdKey)} for order [{order.Number}:{order.Id}]. set yandex transaction order id - [{orderId}]");
                this._externalDataService.SetOrderExternalData(YPayOrderIdKey, orderId, order);
                return orderId;
            }
            catch (Exception e)
            {
                _logger.WithoutSentry().Error(e, $"Error while adding {nameof(YPayOrderIdKey)}");
                return null;
            }
        }

        /// <summary>
        /// Returns whatever is stored under YPayOrderIdKey for the re-read order, or null when an
        /// error occurs.
        /// </summary>
        public string GetOrderId(IOrder order, IOperationService operationService)
        {
            try
            {
                order = operationService.TryGetOrderById(order.Id);
                return this._externalDataService.TryGetOrderExternalData(YPayOrderIdKey, order);
            }
            catch (Exception e)
            {
                _logger.WithoutSentry().Error(e, $"Error while getting {nameof(YPayOrderIdKey)}");
                return null;
            }
        }

        /// <summary>
        /// An unknown order id raises EntityNotFoundException, which SendClientInformationCallback
        /// turns into a failed result carrying its message.
        /// </summary>
        private void AddExternalClientInfo(ClientInformation clientInfo)
        {
            var order = this._operationService.TryGetOrderById(clientInfo.OrderId) ??
                        throw new EntityNotFoundException(clientInfo.OrderId, typeof(IOrder));
            this._externalDataService.SetOrderExternalData(ClientInformationKey, clientInfo.ToString(), order);
        }


        /// <summary>
        /// Must run before any external command can arrive. Each registration handle is added to
        /// _disposables, so Dispose unregisters all three.
        /// </summary>
        public void Start()
        {
            this._operationService.RegisterExternalOperation<YPayData, ResultExternalCommand>(
                ServiceName, AddTokenOperationName, AddTokenCallback,
                this._logger).DisposeWith(this._disposables);
            this._operationService.RegisterExternalOperation<YPayData, ResultExternalCommand>(
                ServiceName, RemoveTokenOperationName, RemoveTokenCallback,
                this._logger).DisposeWith(this._disposables);
            this._operationService.RegisterExternalOperation<ClientInformation, ResultExternalCommand>(
                ServiceName, SendClientInformationOperationName, SendClientInformationCallback,
                this._logger).DisposeWith(this._disposables);
        }

        /// <summary>
        /// Each callback uses only the first tuple element. Any exception becomes IsSuccess = false
        /// with the exception message, so nothing is thrown back to the caller.
        /// </summary>
        private ResultExternalCommand SendClientInformationCallback((ClientInformation clientInfo, string anyString,
            int anyInt, Guid guid) args)
        {
            var result = new ResultExternalCommand();
            try
            {
                AddExternalClientInfo(args.clientInfo);
                result.IsSuccess = true;
            }
            catch (Exception e)
            {
                _logger.WithoutSentry().Error(e, "Error while sending client information");
                result.IsSuccess = false;
                result.ErrorMessage = e.Message;
            }

            return result;
        }

        /// <summary>
        /// Removal through this command always deletes the payment item as well as the token data.
        /// </summary>
        private ResultExternalCommand RemoveTokenCallback((YPayData data, string anyString, int anyInt, Guid guid) args)
        {
            var result = new ResultExternalCommand();
            try
            {
                _logger.Information("[{method}] Get YPayData: {@data}", nameof(RemoveTokenCallback), args.data);
                result.IsSuccess = RemoveYToken(args.data.OrderId, true, this._operationService);
            }
            catch (Exception e)
            {
                _logger.WithoutSentry().Error(e, $"Error while remove {nameof(YPayData)}");
                result.IsSuccess = false;
                result.ErrorMessage = e.Message;
            }

            return result;
        }

        /// <summary>
        /// Sessions started through this command run without check-in, because tryCheckin keeps its
        /// false default.
        /// </summary>
        private ResultExternalCommand AddTokenCallback((YPayData data, string anyString, int anyInt, Guid guid) args)
        {
            var result = new ResultExternalCommand();
            try
            {
                _logger.Information("[{method}] Get YPayData: {@data}", nameof(AddTokenCallback), args.data);
                result.IsSuccess = StartSession(args.data, _operationService);
            }
            catch (Exception e)
            {
                _logger.WithoutSentry().Error(e, $"Error while adding {nameof(YPayData)}");
                result.IsSuccess = false;
                result.ErrorMessage = e.Message;
            }

            return result;
        }

        /// <summary>
        /// Deliberately empty: the registrations stay active until Dispose.
        /// </summary>
        public void Stop()
        {
        }

        public void Dispose()
        {
            _disposables?.Dispose();
        }
    }
}
