// Stand-in for the Yandex Pay servers (API v1 and the cash-register API): an in-process HTTP server on 127.0.0.1 with wallets, sessions and operations.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace YandexPay
{
    /// <summary>
    /// Serves the two payment APIs from memory. Each request body is parsed as JSON, with an empty
    /// body read as an empty object and unparseable text answered with 400. Requests are checked
    /// against the header credentials and handled under one lock, by the v1 or the cash-register
    /// handler, and both share the same wallets, sessions and payments. Start must run first, since
    /// it picks a free loopback port and sets BaseUrl. Create debits a wallet added with AddWallet
    /// and marks it used, or records NOT_ENOUGH_FUNDS and leaves it free. SettleImmediately decides
    /// whether a funded payment is captured or left pending. Refunds credit the wallet up to the
    /// amount still unrefunded, and a repeated refund id succeeds without a second credit. Voiding
    /// returns a pending payment's money, and resolve calls are only recorded for Resolved.
    /// </summary>
    public sealed class YandexPayServer : IDisposable
    {
        private const string V1 = "/api/v1/cpqr/";
        private const string CashRegister = "/api/merchant/cash-register/v1/";
        private const string ResolvePath = CashRegister + "quickpay/resolve";

        private enum State { Pending, Captured, Failed, Voided }

        private sealed class Wallet
        {
            public decimal Balance;
            public string LoyaltyId;
            public bool Used;
        }

        private sealed class Payment
        {
            public string Id;
            public string QuickpayId;
            public Wallet Wallet;
            public decimal Amount;
            public decimal Refunded;
            public State State;
            public string ReasonCode;
            public DateTime Created;
            public DateTime Updated;
            public readonly Dictionary<string, object> Refunds = new Dictionary<string, object>();
        }

        private readonly object _lock = new object();
        private readonly Dictionary<string, Wallet> _wallets = new Dictionary<string, Wallet>();
        private readonly Dictionary<string, Wallet> _sessions = new Dictionary<string, Wallet>();
        private readonly Dictionary<string, Payment> _payments = new Dictionary<string, Payment>();
        private readonly List<(string Phone, string Email, string Code)> _resolved = new List<(string, string, string)>();
        private HttpListener _listener;
        private int _requests;

        public YandexPayServer(string apiKey, string userToken, string authorizationToken, string softwareAuthorization)
        {
            ApiKey = apiKey;
            UserToken = userToken;
            AuthorizationToken = authorizationToken;
            SoftwareAuthorization = softwareAuthorization;
        }

        public string ApiKey { get; set; }

        public string UserToken { get; set; }

        public string AuthorizationToken { get; set; }

        public string SoftwareAuthorization { get; set; }

        public bool SettleImmediately { get; set; } = true;

        public string BaseUrl { get; private set; }

        public int Requests => Volatile.Read(ref _requests);

        public IReadOnlyList<(string Phone, string Email, string Code)> Resolved
        {
            get { lock (_lock) return _resolved.ToList(); }
        }

        public void AddWallet(string payload, decimal balance, string loyaltyId = null)
        {
            lock (_lock) _wallets[payload] = new Wallet { Balance = balance, LoyaltyId = loyaltyId };
        }

        public decimal Balance(string payload)
        {
            lock (_lock) return _wallets.TryGetValue(payload, out var wallet) ? wallet.Balance : throw new KeyNotFoundException(payload);
        }

        public void Start()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}";
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            _listener.BeginGetContext(OnContext, _listener);
        }

        public void Dispose()
        {
            try
            {
                _listener?.Close();
            }
            catch (HttpListenerException)
            {
            }
        }

        private void OnContext(IAsyncResult result)
        {
            var listener = (HttpListener) result.AsyncState;
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnContext, listener);
                Interlocked.Increment(ref _requests);
            }
            catch (Exception exception) when (exception is HttpListenerException || exception is ObjectDisposedException || exception is InvalidOperationException)
            {
                return;
            }

            int status;
            object body;
            try
            {
                string text;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    text = reader.ReadToEnd();
                }

                var json = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
                lock (_lock)
                {
                    (status, body) = Handle(context.Request, json);
                }
            }
            catch (JsonException exception)
            {
                (status, body) = (400, new { code = 400, status = "FAIL", reasonCode = "BAD_REQUEST", reason = exception.Message });
            }
            catch (Exception exception)
            {
                (status, body) = (500, new { code = 500, status = "FAIL", reasonCode = "INTERNAL_SERVER_ERROR", reason = exception.Message });
            }

            try
            {
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception exception) when (exception is HttpListenerException || exception is ObjectDisposedException || exception is IOException)
            {
            }
        }

        private (int, object) Handle(HttpListenerRequest request, JObject json)
        {
            var path = request.Url.AbsolutePath;
            var method = request.HttpMethod;
            var v1Allowed = Matches(request.Headers["Api-Key"], ApiKey) && Matches(request.Headers["User-Token"], UserToken);
            var crAllowed = !string.IsNullOrEmpty(AuthorizationToken) && Matches(request.Headers["Authorization"], "Api-Key " + AuthorizationToken)
                            && Matches(request.Headers["Software-Authorization"], SoftwareAuthorization);

            if (path == ResolvePath && method == "POST")
            {
                if (!v1Allowed && !crAllowed)
                {
                    return CrFail(401, "ACCESS_DENIED", "Invalid credentials");
                }

                _resolved.Add(((string) json["phone"], (string) json["email"], (string) json["code"]));
                return (200, new { code = 200, status = "SUCCESS", data = new { } });
            }

            if (path.StartsWith(V1))
            {
                return v1Allowed ? HandleV1(method + " " + path.Substring(V1.Length), request, json) : V1Fail(401, 509, "Access denied");
            }

            if (path.StartsWith(CashRegister))
            {
                if (!crAllowed)
                {
                    return CrFail(401, "ACCESS_DENIED", "Invalid credentials");
                }

                var rest = path.Substring(CashRegister.Length);
                var parts = rest.Split('/');
                string id = null;
                if (parts[0] == "orders" && parts.Length > 1 && !(method == "POST" && rest == "orders/cpqr"))
                {
                    id = Uri.UnescapeDataString(parts[1]);
                    parts[1] = "{id}";
                }

                return HandleCashRegister(method + " " + string.Join("/", parts), id, json);
            }

            return (404, new { code = 404, status = "FAIL", reasonCode = "NOT_FOUND", reason = "No such path: " + path });
        }

        private (int, object) HandleV1(string route, HttpListenerRequest request, JObject json)
        {
            var id = (string) json["client_transaction"] ?? request.QueryString["client_transaction"];
            var known = _payments.TryGetValue(id ?? string.Empty, out var payment);
            if (!known && route is "GET operation/result" or "POST operation/return" or "POST operation/cancel")
            {
                return V1Fail(404, 507, "Operation not found");
            }

            switch (route)
            {
                case "POST start_session":
                {
                    var quickpayId = (string) json["quickpay_id"];
                    if (string.IsNullOrEmpty(quickpayId) || !TryWallet((string) json["cpqr_payload"], out var wallet))
                    {
                        return V1Fail(400, 501, "Invalid or used cpqr payload");
                    }

                    _sessions[quickpayId] = wallet;
                    return (200, new { quickpay_id = quickpayId, merchant_payload = wallet.LoyaltyId });
                }
                case "POST operation/create":
                {
                    var cost = V1Cost(json);
                    if (string.IsNullOrEmpty(id) || cost <= 0)
                    {
                        return V1Fail(400, 500, "client_transaction and a positive cost are required");
                    }

                    if (!known)
                    {
                        payment = Create(id, (string) json["quickpay_id"], (string) json["cpqr_payload"], cost);
                        if (payment == null)
                        {
                            return V1Fail(400, 501, "Invalid or used cpqr payload");
                        }
                    }

                    return (200, new { payment_status = PaymentStatusText(payment) });
                }
                case "GET operation/result":
                    return payment.State switch
                    {
                        State.Pending => (200, (object) new { status = 0 }),
                        State.Captured => (200, new { result = true, status = 1 }),
                        _ => (200, new { result = false, status = 2, reason_code = payment.ReasonCode })
                    };
                case "POST operation/return":
                {
                    var error = Refund(payment, (string) json["refundId"], V1Cost(json));
                    return error == null ? (200, new { code = 200 }) : V1Fail(400, 500, $"{error}: {CrStatus(payment)}, rest {Money(payment.Amount - payment.Refunded)}");
                }
                case "POST operation/cancel":
                    return Void(payment) ? (200, new { code = 200 }) : V1Fail(400, 500, "Operation is already settled");
                default:
                    return V1Fail(404, 500, "Unknown method " + route);
            }
        }

        private (int, object) HandleCashRegister(string route, string id, JObject json)
        {
            Payment payment = null;
            if (route.Contains("{id}") && !_payments.TryGetValue(id ?? string.Empty, out payment))
            {
                return CrFail(404, "ORDER_NOT_FOUND", "Order not found: " + id);
            }

            switch (route)
            {
                case "POST cpqr/start-session":
                {
                    var quickpayId = (string) json["quickpayId"];
                    if (string.IsNullOrEmpty(quickpayId))
                    {
                        return CrFail(400, "BAD_REQUEST", "quickpayId is required");
                    }

                    if (!TryWallet((string) json["cpqrPayload"], out var wallet))
                    {
                        return CrFail(400, "QUICKPAY_INVALID_BST", "Invalid or used cpqr payload");
                    }

                    _sessions[quickpayId] = wallet;
                    return (200, new { quickpayId, merchantPayload = wallet.LoyaltyId });
                }
                case "POST orders/cpqr":
                {
                    var orderId = (string) json["orderId"];
                    if (string.IsNullOrEmpty(orderId)
                        || !decimal.TryParse((string) json["cart"]?["total"]?["amount"], NumberStyles.Number, CultureInfo.InvariantCulture, out var amount)
                        || amount <= 0)
                    {
                        return CrFail(400, "BAD_REQUEST", "orderId and a positive cart.total.amount are required");
                    }

                    if (!_payments.TryGetValue(orderId, out payment))
                    {
                        payment = Create(orderId, (string) json["quickpayId"], (string) json["cpqrPayload"], amount);
                        if (payment == null)
                        {
                            return CrFail(400, "QUICKPAY_INVALID_BST", "Invalid or used cpqr payload");
                        }
                    }

                    return CrOk(new { quickpayPaymentStatus = PaymentStatusText(payment) });
                }
                case "GET orders/{id}":
                    return CrOk(new
                    {
                        order = new
                        {
                            orderId = payment.Id,
                            currencyCode = "RUB",
                            orderAmount = Money(payment.Amount),
                            paymentStatus = CrStatus(payment),
                            reasonCode = payment.State == State.Failed ? payment.ReasonCode : null,
                            quickpayId = payment.QuickpayId,
                            created = payment.Created,
                            updated = payment.Updated
                        }
                    });
                case "PUT orders/{id}/refund":
                {
                    var externalId = (string) json["externalOperationId"] ?? Guid.NewGuid().ToString();
                    decimal.TryParse((string) json["refundAmount"], NumberStyles.Number, CultureInfo.InvariantCulture, out var amount);
                    var error = Refund(payment, externalId, amount);
                    return error == null ? CrOk(new { operation = payment.Refunds[externalId] }) : CrFail(400, error, error);
                }
                case "POST orders/{id}/deactivate":
                    return Void(payment) ? CrOk(new { }) : CrFail(400, "INVALID_ORDER_STATUS", "Order is already paid: " + CrStatus(payment));
                default:
                    return CrFail(404, "NOT_FOUND", "Unknown method " + route);
            }
        }

        private bool TryWallet(string payload, out Wallet wallet)
        {
            return _wallets.TryGetValue(payload ?? string.Empty, out wallet) && !wallet.Used;
        }

        private Payment Create(string id, string quickpayId, string payload, decimal amount)
        {
            if (!(quickpayId != null && _sessions.TryGetValue(quickpayId, out var wallet) && !wallet.Used) && !TryWallet(payload, out wallet))
            {
                return null;
            }

            var payment = new Payment { Id = id, QuickpayId = quickpayId, Wallet = wallet, Amount = amount, Created = DateTime.UtcNow, Updated = DateTime.UtcNow };
            if (wallet.Balance < amount)
            {
                payment.State = State.Failed;
                payment.ReasonCode = "NOT_ENOUGH_FUNDS";
            }
            else
            {
                wallet.Balance -= amount;
                wallet.Used = true;
                payment.State = SettleImmediately ? State.Captured : State.Pending;
            }

            _payments[id] = payment;
            return payment;
        }

        private string Refund(Payment payment, string refundId, decimal amount)
        {
            refundId ??= Guid.NewGuid().ToString();
            if (payment.Refunds.ContainsKey(refundId))
            {
                return null;
            }

            if (payment.State != State.Captured)
            {
                return "INVALID_ORDER_STATUS";
            }

            if (amount <= 0 || amount > payment.Amount - payment.Refunded)
            {
                return "WRONG_REFUND_AMOUNT";
            }

            payment.Wallet.Balance += amount;
            payment.Refunded += amount;
            payment.Updated = DateTime.UtcNow;
            payment.Refunds[refundId] = new
            {
                operationId = Guid.NewGuid(),
                operationType = "REFUND",
                orderId = payment.Id,
                amount = Money(amount),
                status = "SUCCESS",
                externalOperationId = refundId,
                created = payment.Updated,
                updated = payment.Updated
            };
            return null;
        }

        private static bool Void(Payment payment)
        {
            if (payment.State == State.Pending)
            {
                payment.Wallet.Balance += payment.Amount;
                payment.State = State.Voided;
                payment.ReasonCode = "ORDER_CANCELED";
                payment.Updated = DateTime.UtcNow;
            }

            return payment.State != State.Captured;
        }

        private static string PaymentStatusText(Payment payment) => payment.State switch
        {
            State.Pending => "waiting_for_approve",
            State.Failed => "AUTH_STATUS_UNSUCCESSFUL",
            State.Voided => "AUTH_CANCELLED",
            _ => "RESULT_OK"
        };

        private static string CrStatus(Payment payment) => payment.State switch
        {
            State.Pending => "PENDING",
            State.Failed => "FAILED",
            State.Voided => "VOIDED",
            _ => payment.Refunded == 0 ? "CAPTURED" : payment.Refunded < payment.Amount ? "PARTIALLY_REFUNDED" : "REFUNDED"
        };

        private static decimal V1Cost(JObject json) =>
            json["cost"]?.Type is JTokenType.Float or JTokenType.Integer ? (decimal) json["cost"] : 0m;

        private static string Money(decimal amount) => amount.ToString("0.00", CultureInfo.InvariantCulture);

        private static bool Matches(string given, string expected) => !string.IsNullOrEmpty(given) && given == expected;

        private static (int, object) V1Fail(int status, int codeError, string error) => (status, new { code = status, codeError, error });

        private static (int, object) CrFail(int status, string reasonCode, string reason) => (status, new { code = status, status = "FAIL", reasonCode, reason });

        private static (int, object) CrOk(object data) => (200, new { code = 200, status = "SUCCESS", data });
    }
}
