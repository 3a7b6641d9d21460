/*
 * Runs the SDK's background and payment paths against a TestPlugin that exposes a host, a payment
 * server, a client and stores: the refund worker draining its queue, ProcessPayment and the
 * cashierless scan handler adding quick-pay payments, a Ninject kernel resolving the client,
 * reason-code texts and the per-order guest-email cache. Each test builds and disposes its own
 * plugin, so orders and wallets do not carry over. Results are mostly read back as server wallet
 * balances, where a refunded or voided charge shows as the starting balance.
 */
using LazyCache;
using Ninject;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Host;
using Serilog;
using Xunit;
using ZallaTix.Sdk.DependencyInjection.Ninject;
using ZallaTix.Sdk.Enums;
using ZallaTix.Sdk.EventHandlers;
using ZallaTix.Sdk.Events;
using ZallaTix.Sdk.Extensions;
using ZallaTix.Sdk.Interfaces;
using ZallaTix.Sdk.Models;
using ZallaTix.Sdk.Services;
using ZallaTix.Sdk.Workers;

namespace ZallaTix.Sdk.Tests
{
    public class BackgroundJobsTests
    {
        [Fact]
        public void The_refund_worker_refunds_paid_and_voids_pending_payments_then_empties_the_queue()
        {
            using var plugin = new TestPlugin();
            var order = plugin.NewOrder();
            var paid = plugin.Wallet(500m);
            var pending = plugin.Wallet(500m);
            foreach (var payload in new[] { paid, pending })
            {
                // The server reads SettleImmediately when it creates the payment, so the first
                // payment is captured and the second left pending, giving the worker one refund
                // and one void to carry out.
                plugin.Server.SettleImmediately = payload == paid;
                var id = plugin.Client.GetTransactionId(Guid.NewGuid(), order.Id);
                plugin.Client.Pay(id, null, "pos", "cashier", 100m, payload, order);
                plugin.RefundStore.Add(plugin.Client.CreatePendingRefund(id, 100m, order));
            }

            using var worker = new RefundWorker(plugin.Logger, plugin.Client, plugin.RefundStore);
            // The test waits until the store is empty rather than for a fixed time, so it does not
            // depend on how many worker passes are needed.
            worker.Start(TimeSpan.FromMilliseconds(200));
            TestPlugin.WaitFor(() => plugin.RefundStore.GetAll().Count == 0);

            Assert.Empty(plugin.RefundStore.GetAll());
            // Each wallet went 500 → 400 when paid, then back to 500: the captured one by a refund
            // of 100, the pending one by a void that returns the held amount.
            Assert.Equal((500m, 500m), (plugin.Server.Balance(paid), plugin.Server.Balance(pending)));
        }

        [Fact]
        public void ProcessPayment_adds_quick_pay_and_reports_why_the_order_was_not_paid()
        {
            using var plugin = new TestPlugin();
            var withoutToken = plugin.NewOrder();
            var order = plugin.NewOrder();
            // Only the second order gets a session with a funded wallet. The first is left without
            // one, so adding the payment fails for it.
            plugin.Service.StartSession(order, plugin.Wallet(500m), plugin.Host.Operations, false);

            var notAdded = plugin.Payment.ProcessPayment(withoutToken.Id).Result;
            var notLicensed = plugin.Payment.ProcessPayment(order.Id).Result;

            Assert.False(notAdded.IsSuccess);
            Assert.StartsWith("Не удалось добавить оплату", notAdded.Message);
            Assert.False(notLicensed.IsSuccess);
            Assert.Contains("not licensed", notLicensed.Message);
            // Although the order was not paid, it keeps exactly one quick-pay payment item of 100.
            Assert.Equal(100m, order.Payments.Single(p => p.Type == plugin.QuickPay).Sum);
        }

        [Fact]
        public void A_cashierless_scan_replaces_the_payments_of_the_delivery_with_quick_pay()
        {
            using var plugin = new TestPlugin();
            var events = new List<(Guid OrderId, string Reason)>();
            using var subscription = RxZallaTixEvents.QuickPayFailedPaymentEvents.Subscribe(e => events.Add((e.OrderId, e.FailedReasonCode)));
            // The delivery totals 300 and starts with a cash payment of the same sum, which the
            // scan must replace.
            var delivery = (DeliveryOrder)plugin.Host.AddOrder(new DeliveryOrder { Items = { new ProductItem { Product = new Named("Пицца"), ResultSum = 300m } } });
            plugin.AddPayment(delivery, plugin.Cash, 300m);
            var payload = plugin.Wallet(1000m);
            using var device = new DeviceService(() => plugin.Configuration, plugin.Logger);
            using var handler = new CashierlessPaymentHandler(plugin.Logger, device, plugin.Service, plugin.Host.Operations,
                () => plugin.Configuration, plugin.Host.Credentials);
            var unknown = Guid.NewGuid();

            // Three scans, but the events must be exactly two and in order: ORDER_NOT_FOUND for
            // the unknown id and PAYMENT_FAILED reported under the delivery's order id, not its
            // DeliveryId.
            handler.CashierlessPaymentScanned($"cpqr:{{\"order_id\":\"{unknown}\",\"cpqr_payload\":\"{payload}\"}}");
            handler.CashierlessPaymentScanned($"{{\"order_id\":\"{delivery.Id}\",\"cpqr_payload\":\"{payload}\"}}");
            handler.CashierlessPaymentScanned($"cpqr:{{\"order_id\":\"{delivery.DeliveryId}\",\"cpqr_payload\":\"{payload}\"}}");

            // iikoFront refuses to pay it here (no licence for the payment system), so pay it as iikoFront would.
            Assert.Equal(new[] { (unknown, "PLUGIN.ORDER_NOT_FOUND"), (delivery.Id, "PLUGIN.PAYMENT_FAILED") }, events);
            Assert.Equal(plugin.QuickPay, delivery.Payments.Single().Type);
            plugin.Pay(delivery);
            // The wallet of 1000 is charged the delivery's 300, leaving 700.
            Assert.Equal(700m, plugin.Server.Balance(payload));
        }

        [Fact]
        public void A_ninject_kernel_with_the_two_modules_pays_through_the_client()
        {
            using var plugin = new TestPlugin();
            using var kernel = new StandardKernel(new NinjectHttpClientModule(), new DependencyInjection.Ninject.ZallaTixModules());
            // The plugin's own logger, configuration, host services, cache and view service are
            // bound as constants, so the resolved client talks to this test's server and host.
            kernel.Bind<ILogger>().ToConstant(plugin.Logger);
            kernel.Bind<Func<YPayConfiguration>>().ToConstant(() => plugin.Configuration);
            kernel.Bind<IOperationService>().ToConstant(plugin.Host.Operations);
            kernel.Bind<ICredentials>().ToConstant(plugin.Host.Credentials);
            kernel.Bind<IExternalDataService>().ToConstant(plugin.ExternalData);
            kernel.Bind<IAppCache>().ToConstant(new CachingService());
            kernel.Bind<IYPayViewService>().ToConstant(new YPayViewService(plugin.Dialogs, plugin.Logger));
            var payload = plugin.Wallet(500m);
            var order = plugin.NewOrder();

            var client = kernel.Get<IYPayClient>();
            var answer = client.Pay(client.GetTransactionId(Guid.NewGuid(), order.Id), null, "pos", "cashier", 100m, payload, order);

            Assert.Equal(200, answer.StatusCode);
            // A payment of 100 from a 500 wallet leaves 400, which shows the request reached the
            // server through the kernel-built client.
            Assert.Equal(400m, plugin.Server.Balance(payload));
            Assert.IsType<YPayPayment>(kernel.Get<IYPayPayment>());
        }

        [Theory]
        [InlineData(ReasonCode.NOT_ENOUGH_FUNDS, "Недостаточно средств на счете покупателя.")]
        [InlineData(ReasonCode.UNKNOWN, "Неизвестная ошибка.")]
        public void Reason_codes_read_as_cashier_messages(ReasonCode code, string description)
        {
            // Each case pairs a reason code with the exact cashier text that GetDescription must
            // return.
            Assert.Equal(description, code.GetDescription());
        }

        [Fact]
        public void The_guest_email_is_kept_per_order_in_the_cache()
        {
            var cache = new CachingService();
            var order = new Order();
            // Another order's email is saved first. The null that follows shows the cache keeps a
            // value per order rather than one shared value.
            new Order().SaveGuestEmail("other@example.com", cache);

            Assert.Null(order.GetGuestEmail(cache));
            order.SaveGuestEmail("guest@example.com", cache);
            Assert.Equal("guest@example.com", order.GetGuestEmail(cache));
        }
    }
}
