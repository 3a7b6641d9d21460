/*
 * Drives whole order flows through TestPlugin: the cashier opens an order, scans a guest code,
 * goes to the payment screen, pays and refunds, while the local payment server keeps wallet
 * balances. Each test builds its own TestPlugin in a using block, so handlers, server and cache
 * folder are released even when an assertion fails. The checks read state back from several
 * places: the order's customers, payments and stored external data, the service's token lookup,
 * the server's balances and resolve log, and the dialogs the cashier was shown.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Host;
using Xunit;
using ZallaTix.Sdk.Enums;
using ZallaTix.Sdk.Events;
using ZallaTix.Sdk.Extensions;
using ZallaTix.Sdk.Models;
using ZallaTix.Sdk.Models.Events;
using ZallaTix.Sdk.Services;
using ZallaTix.Sdk.Wpf.ViewModels;

namespace ZallaTix.Sdk.Tests
{
    public class OrderJobsTests
    {
        [Fact]
        public void Scanning_a_guest_code_in_order_edit_starts_a_session_and_checks_the_guest_in()
        {
            using var plugin = new TestPlugin();
            var payload = plugin.Wallet(500m);
            var order = plugin.NewOrder();
            plugin.Host.OpenOrder(order);

            // ScanBarcodeInOrderEdit returns whether the scan was taken; true here means the
            // plug-in claimed the guest code.
            Assert.True(plugin.Host.ScanBarcodeInOrderEdit(payload));

            // One scan does four things. It stores the payload as the order's token and gives the
            // order a quick pay id. It attaches the guest whose phone matches the loyalty id
            // Wallet uses by default, and records that guest as the token's client.
            Assert.Equal(payload, plugin.Service.GetToken(order, plugin.Host.Operations));
            Assert.NotNull(order.GetQuickPayId(plugin.ExternalData));
            Assert.Equal(new[] { plugin.Guest.Id }, order.CustomerIds);
            Assert.Equal(plugin.Guest.Id.ToString(), order.GetTokenClientId(plugin.ExternalData));
        }

        [Fact]
        public void A_scan_is_left_to_others_when_cpqr_is_disabled_or_the_code_is_not_a_guest_code()
        {
            using var plugin = new TestPlugin();
            var order = plugin.NewOrder();
            plugin.Host.OpenOrder(order);

            // A code that is not a guest code is refused even with CPQR on. A real guest code is
            // refused once CpqrDisabled is set, which takes effect at once because the handlers
            // read Configuration through a delegate.
            Assert.False(plugin.Host.ScanBarcodeInOrderEdit("4600000000000"));
            plugin.Configuration.CpqrDisabled = true;
            Assert.False(plugin.Host.ScanBarcodeInOrderEdit(plugin.Wallet(500m)));

            // Neither refused scan left a token or a customer on the order.
            Assert.Null(plugin.Service.GetToken(order, plugin.Host.Operations));
            Assert.Empty(order.CustomerIds);
        }

        [Fact]
        public void Going_to_the_payment_screen_adds_quick_pay_for_the_rest_after_the_confirmation()
        {
            using var plugin = new TestPlugin();
            // An order of 250 with 100 already paid in cash: the quick pay item must cover the
            // remaining 250 - 100 = 150.
            var order = plugin.NewOrder(250m);
            plugin.AddPayment(order, plugin.Cash, 100m);
            plugin.Host.OpenOrder(order);
            plugin.Host.ScanBarcodeInOrderEdit(plugin.Wallet(500m));

            plugin.Host.NavigateToPaymentScreen();

            Assert.Equal(150m, order.Payments.Single(p => p.Type == plugin.QuickPay).Sum);
            // Exactly one dialog, the payment confirmation, was shown; with Cancel null,
            // CashierDialogs confirms by returning without calling onError.
            Assert.Equal(new[] { nameof(PaymentConfirmViewModel) }, plugin.Dialogs.Shown);
        }

        [Fact]
        public void A_cancelled_confirmation_or_another_guest_on_the_order_adds_no_quick_pay()
        {
            using var plugin = new TestPlugin();
            // With Cancel set, CashierDialogs calls the dialog's onError callback, so the
            // confirmation for this first order is cancelled.
            plugin.Dialogs.Cancel = new Exceptions.CancellationOperationException("cancelled");
            var cancelled = plugin.ScanAndGoToPayment(plugin.Wallet(500m));
            // Cancel is cleared so the second order's confirmation would go through; there, the
            // other customer is what must stop the quick pay item.
            plugin.Dialogs.Cancel = null;
            var order = plugin.NewOrder();
            plugin.Host.OpenOrder(order);
            plugin.Host.ScanBarcodeInOrderEdit(plugin.Wallet(500m));
            // Swapping the attached guest for an unknown id makes the order's customer differ from
            // the client the token was stored for.
            order.Customers[0] = Guid.NewGuid();

            plugin.Host.NavigateToPaymentScreen();

            Assert.Empty(cancelled.Payments);
            Assert.Empty(order.Payments);
            Assert.Null(plugin.Service.GetToken(order, plugin.Host.Operations));
        }

        [Theory]
        [InlineData(YPayApiVersion.V1)]
        [InlineData(YPayApiVersion.CashRegister)]
        public void Quick_pay_pays_the_order_and_refunds_it(YPayApiVersion apiVersion)
        {
            // Runs once per API version; Register must return null on a fresh plug-in before any
            // payment.
            using var plugin = new TestPlugin(apiVersion);
            Assert.Null(plugin.Processor.Register());
            var payload = plugin.Wallet(500m);
            var order = plugin.ScanAndGoToPayment(payload, 120m);

            plugin.Pay(order);

            // 500 in the wallet minus the 120 order leaves 380, and the token no longer exists
            // once the order is paid.
            Assert.Equal(380m, plugin.Server.Balance(payload));
            Assert.Null(plugin.Service.GetToken(order, plugin.Host.Operations));

            // Refunding the full 120 under a new transaction id brings the wallet back to 500.
            plugin.Processor.ReturnPaymentSilently(120m, order.Id, plugin.QuickPay.Id, Guid.NewGuid(), plugin.Host.Terminal,
                plugin.Host.Cashier, null, null);

            Assert.Equal(500m, plugin.Server.Balance(payload));
        }

        [Fact]
        public void Quick_pay_without_a_token_asks_the_cashier_to_scan_the_guest_code()
        {
            using var plugin = new TestPlugin();
            var order = plugin.NewOrder(80m);
            // The quick pay item is added directly, so the order has no token; the cashier's scan
            // dialog hands back a fresh wallet of 100.
            plugin.AddPayment(order, plugin.QuickPay, 80m);
            plugin.Dialogs.ScannedCode = plugin.Wallet(100m);

            plugin.Pay(order);

            // 100 - 80 = 20 is left, and the dialogs came in this order: the scan request, then
            // its handling.
            Assert.Equal(20m, plugin.Server.Balance(plugin.Dialogs.ScannedCode));
            Assert.Equal(new[] { nameof(ScanRequestHandlingViewModel), nameof(ScanHandlingViewModel) }, plugin.Dialogs.Shown);
        }

        [Fact]
        public void A_guest_without_enough_money_fails_the_payment_with_its_reason()
        {
            using var plugin = new TestPlugin();
            var events = new List<YandexQuickPayFailedPaymentEvent>();
            // Subscribing before paying captures the failure event raised during Pay; the
            // subscription is disposed when the test ends.
            using var subscription = RxZallaTixEvents.QuickPayFailedPaymentEvents.Subscribe(events.Add);
            var payload = plugin.Wallet(10m);
            // A wallet of 10 against the default order of 100 cannot cover it.
            var order = plugin.ScanAndGoToPayment(payload);

            var exception = Assert.Throws<PaymentActionFailedException>(() => plugin.Pay(order));

            // The exception text begins with the Russian insufficient-funds message, the event
            // carries the server's reason code, and the balance of 10 is untouched.
            Assert.StartsWith("Недостаточно средств у покупателя", exception.Message);
            Assert.Contains(events, e => e.OrderId == order.Id && e.FailedReasonCode == "NOT_ENOUGH_FUNDS");
            Assert.Equal(10m, plugin.Server.Balance(payload));
        }

        [Fact]
        public void A_payment_or_refund_that_cannot_reach_yandex_pay_fails_with_the_connection_message()
        {
            using var plugin = new TestPlugin();
            var order = plugin.ScanAndGoToPayment(plugin.Wallet(500m));
            // Disposing the server after the scan leaves the plug-in nothing to connect to, so
            // both the payment and the refund below fail.
            plugin.Server.Dispose();

            var exception = Assert.Throws<PaymentActionFailedException>(() => plugin.Pay(order));

            Assert.StartsWith("Ошибка \"504\". Нет связи с ZallaTix", exception.Message);
            Assert.Throws<PaymentActionFailedException>(() => plugin.Processor.ReturnPaymentSilently(100m, order.Id,
                plugin.QuickPay.Id, Guid.NewGuid(), plugin.Host.Terminal, plugin.Host.Cashier, null, null));
        }

        [Fact]
        public void A_refund_that_yandex_pay_refuses_fails()
        {
            using var plugin = new TestPlugin();
            var order = plugin.ScanAndGoToPayment(plugin.Wallet(500m));
            plugin.Pay(order);

            // The order was paid 100 (the default sum), so a refund of 150 is above the paid sum
            // and is refused.
            Assert.Throws<PaymentActionFailedException>(() => plugin.Processor.ReturnPaymentSilently(150m, order.Id,
                plugin.QuickPay.Id, Guid.NewGuid(), plugin.Host.Terminal, plugin.Host.Cashier, null, null));
        }

        [Fact]
        public void A_closed_order_sends_the_guest_contacts_to_yandex_once()
        {
            using var plugin = new TestPlugin();
            var withInformation = plugin.NewOrder();
            // Contacts arrive as JSON through the external operation; the phone is written in the
            // 8 (...) form and must reach the server normalized.
            plugin.Host.Operations.CallExternalOperation(YPayService.ServiceName, YPayService.SendClientInformationOperationName,
                JsonConvert.SerializeObject(new ClientInformation { Phone = "8 (900) 111-22-33", Email = "a@example.com", Code = "42", OrderId = withInformation.Id }),
                "Loyalty");
            var withGuest = plugin.NewOrder();
            // The second order carries only the guest, whose phone and email come from
            // TestPlugin.Guest.
            withGuest.Customers.Add(plugin.Guest.Id);

            // Both orders close within the handler's one-second throttle: each still sends its own contacts.
            foreach (var order in new[] { withInformation, withGuest })
            {
                plugin.AddPayment(order, plugin.Cash, 100m);
                plugin.Host.Operations.PayOrder(order, true, plugin.Host.Credentials);
            }

            // After both sends arrive, the extra wait gives any repeated send time to reach the
            // server, so the exact two-entry comparison below would catch it.
            TestPlugin.WaitFor(() => plugin.Server.Resolved.Count == 2);
            Thread.Sleep(2500);
            Assert.Equal(new[] { ("+79001112233", "a@example.com", "42"), (TestPlugin.Phone, "guest@example.com", (string)null) },
                plugin.Server.Resolved.OrderBy(r => r.Email).ToArray());
        }

        [Fact]
        public void Other_plugins_add_and_remove_the_token_through_external_operations()
        {
            using var plugin = new TestPlugin();
            var order = plugin.NewOrder();
            var data = new YPayData { OrderId = order.Id, CpqrPayload = plugin.Wallet(500m), IsAddPaymentAutomatically = true };
            // Call passes JSON in and out through CallExternalOperation, as another plug-in would,
            // and returns the parsed result.
            ResultExternalCommand Call(string operation, object argument) => JsonConvert.DeserializeObject<ResultExternalCommand>(
                plugin.Host.Operations.CallExternalOperation(YPayService.ServiceName, operation, JsonConvert.SerializeObject(argument), "Kiosk"));

            // A payload that is not a guest code is rejected, and the real one is then stored as
            // the order's token.
            Assert.False(Call(YPayService.AddTokenOperationName, new YPayData { OrderId = order.Id, CpqrPayload = "4600000000000" }).IsSuccess);
            Assert.True(Call(YPayService.AddTokenOperationName, data).IsSuccess);
            Assert.Equal(data.CpqrPayload, plugin.Service.GetToken(order, plugin.Host.Operations));
            // This adds the quick pay payment item that the removal below has to delete.
            Assert.True(plugin.Service.AddYPaymentItem(order, plugin.Host.Operations, null));

            // While the cashier edits the order, its payment item can't be deleted from outside: the caller is told so.
            plugin.Host.OpenOrder(order);
            Assert.False(Call(YPayService.RemoveTokenOperationName, data).IsSuccess);
            Assert.Single(order.Payments);
            plugin.Host.CloseOrderEdit();
            // With the order closed on screen, removal succeeds and clears both the token and the
            // payment item.
            Assert.True(Call(YPayService.RemoveTokenOperationName, data).IsSuccess);
            Assert.Null(plugin.Service.GetToken(order, plugin.Host.Operations));
            Assert.Empty(order.Payments);

            var information = Call(YPayService.SendClientInformationOperationName, new ClientInformation { Phone = TestPlugin.Phone, OrderId = order.Id });
            Assert.True(information.IsSuccess);
            // Sending contacts for an order the host does not know fails.
            Assert.False(Call(YPayService.SendClientInformationOperationName, new ClientInformation { OrderId = Guid.NewGuid() }).IsSuccess);
        }
    }
}
