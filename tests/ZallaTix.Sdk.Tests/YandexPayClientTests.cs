/*
 * Exercises YPayClientService directly against the local payment server, running each case once
 * for the V1 API and once for the cash register API. Rig builds a TestPlugin for the chosen
 * version with an order of 150. It exposes only the server, configuration, client service and that
 * order, so calls reach the client without handlers or dialogs. Assertions compare HTTP status,
 * reason codes, the payment status read back through CheckStatus, and wallet balances on the
 * server.
 */
using Resto.Front.Api.Host;
using Xunit;
using YandexPay;
using ZallaTix.Sdk.Enums;
using ZallaTix.Sdk.Models;
using ZallaTix.Sdk.Services;

namespace ZallaTix.Sdk.Tests
{
    public class YandexPayClientTests
    {
        private const YPayApiVersion V1 = YPayApiVersion.V1, Cr = YPayApiVersion.CashRegister;

        /// <summary>The clients as the plug-in joins them, without the rest of the plug-in in the way.</summary>
        private sealed class Rig : IDisposable
        {
            private readonly TestPlugin _plugin;

            public Rig(YPayApiVersion api)
            {
                _plugin = new TestPlugin(api);
                // Every payment made through this Rig belongs to this one order of 150.
                Order = _plugin.NewOrder(150m);
            }

            public YandexPayServer Server => _plugin.Server;
            public YPayConfiguration Config => _plugin.Configuration;
            public YPayClientService Service => _plugin.Client;
            public Order Order { get; }

            /// <summary>
            /// Unlike TestPlugin.Wallet, the loyalty id defaults to null here.
            /// </summary>
            public string Wallet(decimal balance, string loyaltyId = null) => _plugin.Wallet(balance, loyaltyId);

            public (string Id, Response<PaymentResponse> Answer) Pay(string payload, decimal sum, string quickpayId = null)
            {
                // The transaction id is built from a new Guid and the order id, so each call pays
                // under a new id.
                var id = Service.GetTransactionId(Guid.NewGuid(), Order.Id);
                return (id, Service.Pay(id, quickpayId, "pos-1", "cashier-1", sum, payload, Order));
            }

            /// <summary>
            /// Reads the payment status back through CheckStatus; this throws if CheckStatus
            /// returns null.
            /// </summary>
            public Models.YandexModels.Order Status(string id) => Service.CheckStatus(id).Data.Order;

            public void Dispose() => _plugin.Dispose();
        }

        [Theory, InlineData(V1), InlineData(Cr)]
        public void Session_payment_is_captured_then_refunded_back_to_the_wallet(YPayApiVersion api)
        {
            using var rig = new Rig(api);
            var payload = rig.Wallet(1000m, "loyalty-42");
            var quickpayId = Guid.NewGuid();

            var session = rig.Service.StartSession(quickpayId.ToString(), payload);
            // The session echoes the quick pay id it was started with and returns the wallet's
            // loyalty id as merchant payload.
            Assert.Equal((200, quickpayId, "loyalty-42"), (session.StatusCode, session.Data.QuickpayId.Value, session.Data.MerchantPayload));
            var (id, paid) = rig.Pay(payload, 150m, quickpayId.ToString());
            Assert.Equal((200, "RESULT_OK"), (paid.StatusCode, paid.Data.QuickPayPaymentStatus));
            // 1000 - 150 = 850, and the payment is settled at once as CAPTURED.
            Assert.Equal(850m, rig.Server.Balance(payload));
            Assert.Equal(PaymentStatus.CAPTURED, rig.Status(id).PaymentStatus);

            // A full refund of 150 marks the payment REFUNDED and brings the wallet back to 1000.
            Assert.Equal(200, rig.Service.Refund(id, 150m, rig.Order).StatusCode);
            Assert.Equal(PaymentStatus.REFUNDED, rig.Status(id).PaymentStatus);
            Assert.Equal(1000m, rig.Server.Balance(payload));
        }

        [Theory, InlineData(V1, PaymentStatus.FAILED, ReasonCode.ORDER_CANCELED), InlineData(Cr, PaymentStatus.VOIDED, null)]
        public void Rollback_of_a_pending_payment_voids_it_and_returns_the_money(YPayApiVersion api, PaymentStatus status, ReasonCode? reason)
        {
            using var rig = new Rig(api);
            // With settlement off the payment stays PENDING, yet the 120 is already held: 300 -
            // 120 = 180.
            rig.Server.SettleImmediately = false;
            var payload = rig.Wallet(300m);
            var (id, _) = rig.Pay(payload, 120m);
            Assert.Equal(PaymentStatus.PENDING, rig.Status(id).PaymentStatus);
            Assert.Equal(180m, rig.Server.Balance(payload));

            // The two APIs report rollback differently: V1 as FAILED with ORDER_CANCELED, the cash
            // register API as VOIDED with no reason. Either way, all 300 comes back.
            Assert.Equal(200, rig.Service.Rollback(id).StatusCode);
            var order = rig.Status(id);
            Assert.Equal((status, reason), (order.PaymentStatus.Value, order.ReasonCode));
            Assert.Equal(300m, rig.Server.Balance(payload));
        }

        [Theory, InlineData(V1), InlineData(Cr)]
        public async Task Client_info_reaches_resolve_with_the_phone_in_plus_seven_form(YPayApiVersion api)
        {
            using var rig = new Rig(api);
            // The phone goes in as 8 (912) 345-67-89 and is resolved as +79123456789.
            await rig.Service.SendClientInfo("8 (912) 345-67-89", "guest@example.com", "c-1");
            Assert.Equal(("+79123456789", "guest@example.com", "c-1"), Assert.Single(rig.Server.Resolved));
        }

        [Theory, InlineData(V1), InlineData(Cr)]
        public void Second_payment_with_a_used_payload_is_refused_as_QUICKPAY_INVALID_BST(YPayApiVersion api)
        {
            using var rig = new Rig(api);
            var payload = rig.Wallet(1000m);
            // The first payment of 100 uses up the payload. The second is refused with 400
            // QUICKPAY_INVALID_BST, and the wallet stays at 1000 - 100 = 900.
            rig.Pay(payload, 100m);
            var (_, again) = rig.Pay(payload, 100m);
            Assert.Equal((400, "QUICKPAY_INVALID_BST"), (again.StatusCode, again.ReasonCode));
            Assert.Equal(900m, rig.Server.Balance(payload));
        }

        [Theory, InlineData(V1), InlineData(Cr)]
        public void Short_balance_fails_the_payment_with_NOT_ENOUGH_FUNDS(YPayApiVersion api)
        {
            using var rig = new Rig(api);
            var payload = rig.Wallet(50m);
            // 120 against a wallet of 50: the payment is recorded as FAILED with NOT_ENOUGH_FUNDS
            // and nothing is taken.
            var order = rig.Status(rig.Pay(payload, 120m).Id);
            Assert.Equal((PaymentStatus.FAILED, ReasonCode.NOT_ENOUGH_FUNDS), (order.PaymentStatus.Value, order.ReasonCode.Value));
            Assert.Equal(50m, rig.Server.Balance(payload));
        }

        [Theory, InlineData(V1), InlineData(Cr)]
        public void Unknown_payload_is_refused_at_session_start(YPayApiVersion api)
        {
            using var rig = new Rig(api);
            // A YAQR payload the server has no wallet for is refused without a quick pay id.
            var answer = rig.Service.StartSession(Guid.NewGuid().ToString(), "YAQRunknown");
            Assert.Equal((400, "QUICKPAY_INVALID_BST"), (answer.StatusCode, answer.ReasonCode));
            Assert.Null(answer.Data?.QuickpayId);
        }

        [Theory, InlineData(V1), InlineData(Cr)]
        public void Session_start_without_credentials_is_skipped_before_any_request(YPayApiVersion api)
        {
            using var rig = new Rig(api);
            // Only the credential the chosen API uses is removed; StartSession then returns null
            // and the server counts zero requests.
            if (api == V1) rig.Config.ApiV1.ApiKey = null;
            else rig.Config.SoftwareAuthorization = null;
            Assert.Null(rig.Service.StartSession(Guid.NewGuid().ToString(), rig.Wallet(100m)));
            Assert.Equal(0, rig.Server.Requests);
        }

        [Theory, InlineData(V1), InlineData(Cr)]
        public void Server_that_is_down_gives_null_from_Pay_and_CheckStatus(YPayApiVersion api)
        {
            using var rig = new Rig(api);
            // With the server gone, Pay and CheckStatus return null rather than throw.
            rig.Server.Dispose();
            var (id, paid) = rig.Pay(rig.Wallet(100m), 50m);
            Assert.Null(paid);
            Assert.Null(rig.Service.CheckStatus(id));
        }

        [Theory, InlineData(V1, "BAD_REQUEST"), InlineData(Cr, "WRONG_REFUND_AMOUNT")]
        public void Refund_above_the_paid_sum_is_refused_and_moves_no_money(YPayApiVersion api, string reason)
        {
            using var rig = new Rig(api);
            var payload = rig.Wallet(500m);
            var (id, _) = rig.Pay(payload, 200m);
            // 250 is above the 200 paid. V1 answers BAD_REQUEST and the cash register API
            // WRONG_REFUND_AMOUNT; the payment stays CAPTURED with 300 in the wallet.
            var answer = rig.Service.Refund(id, 250m, rig.Order);
            Assert.Equal((400, reason), (answer.StatusCode, answer.ReasonCode));
            Assert.Equal(PaymentStatus.CAPTURED, rig.Status(id).PaymentStatus);
            Assert.Equal(300m, rig.Server.Balance(payload));
        }

        [Theory, InlineData(V1), InlineData(Cr)]
        public void Pending_refund_goes_through_the_api_it_was_created_for(YPayApiVersion api)
        {
            using var rig = new Rig(api);
            var payload = rig.Wallet(500m);
            var (id, _) = rig.Pay(payload, 200m);
            var refund = rig.Service.CreatePendingRefund(id, 200m, rig.Order);
            // Switching the configured API after creation does not move the refund: it keeps the
            // ApiVersion it was created with, still succeeds, and the wallet returns to 500.
            rig.Config.ApiVersion = api == V1 ? Cr : V1;

            Assert.Equal((api, 200), (refund.ApiVersion, rig.Service.Refund(refund).StatusCode));
            Assert.Equal(500m, rig.Server.Balance(payload));
        }
    }
}
