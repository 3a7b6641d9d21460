/*
 * Decides whether to add the YPay payment item when the front navigates to the payment screen. An
 * order with no bound token client id gets the item. An order whose first customer id, as text,
 * equals the bound id also gets it. Otherwise the token is removed from the order and the item is
 * skipped.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Serilog;
using ZallaTix.Sdk.Extensions;
using ZallaTix.Sdk.Interfaces;

namespace ZallaTix.Sdk.EventHandlers
{
    [PrecreationAttribute]
    public class ScreenChangeHandler : IEventsHandler, IDisposable
    {
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        private readonly IYPayService _yPayService;
        private readonly IExternalDataService _externalDataService;
        private readonly ILogger _logger;

        public ScreenChangeHandler(IYPayService yPayService, IExternalDataService externalDataService,
                                   INotificationService notificationService,
                                   ILogger logger)
        {
            _yPayService = yPayService;
            _externalDataService = externalDataService;
            _logger = logger;
            notificationService.NavigatingToPaymentScreen.Subscribe(Handler)
                               .DisposeWith(_disposables);
        }

        /// <summary>
        /// The tuple comes from the NavigatingToPaymentScreen notification; its view manager is
        /// passed on when the item is added.
        /// </summary>
        private void Handler((Resto.Front.Api.Data.Orders.IOrder Order,
            Resto.Front.Api.Data.Organization.IPointOfSale PointOfSale, IOperationService Operation,
            Resto.Front.Api.UI.IViewManager ViewManager, Resto.Front.Api.OperationContexts.INavigatingToPaymentScreenOperationContext OperationContext) arg)
        {
            var bindedId = arg.Order.GetTokenClientId(_externalDataService);

            if (!string.IsNullOrEmpty(bindedId))
            {
                // Plain string equality: a null CustomerIds makes the left side null, so the check
                // fails and the token is removed. The stored id must match the customer id's
                // ToString format exactly.
                if (arg.Order.CustomerIds?.FirstOrDefault().ToString() == bindedId)
                {
                    _yPayService.AddYPaymentItem(arg.Order, arg.Operation, arg.ViewManager);
                }
                else
                {
                    _yPayService.RemoveYToken(arg.Order, true, arg.Operation);
                    _logger.Information(
                        "Токен удалён из заказа. Добавление быстрой оплаты пропущено, т.к. в заказе был изменён клиент. Привязанный: {ClientId}. Новый: {NewClientId}",
                        bindedId, arg.Order.CustomerIds?.FirstOrDefault().ToString());
                }
            }
            else
            {
                _yPayService.AddYPaymentItem(arg.Order, arg.Operation, arg.ViewManager);
            }
        }

        public void Dispose()
        {
            _disposables?.Dispose();
        }
    }
} 
