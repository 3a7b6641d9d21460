/*
 * Sends QR payment, status, refund, rollback, customer-contact and session-start requests to the
 * cash-register HTTP API through one generic HTTP client. Each public call first runs
 * GetCurrentConfiguration, which reads the settings again and rebuilds the HTTP client when the
 * server address has changed. This lets one instance follow configuration edits without being
 * created again. Requests carry an Api-Key authorization header and a software authorization
 * header, both taken from that same configuration snapshot. The synchronous methods block on the
 * async call and return the wrapper Response type with the HTTP status code copied in, or a body
 * parsed from the raw error text, which can be null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Clients.General.HttpClient.Extensions;
using Clients.General.HttpClient.Interfaces;
using Newtonsoft.Json;
using Plugin.Sdk.Extensions;
using Resto.Front.Api.Data.Orders;
using Serilog;
using ZallaTix.Sdk.Extensions;
using ZallaTix.Sdk.Interfaces;
using ZallaTix.Sdk.Models;
using ZallaTix.Sdk.Models.YandexModels;
using HttpClientOptions = Clients.General.HttpClient.Models.Configurations.HttpClientOptions;

namespace ZallaTix.Sdk.Services;

    public class YPayCashRegisterClient : IYPayClient
    {
        #region Private Fields

        /// <summary>
        /// Paths with {0} get the transaction id through string.Format, and that id is inserted
        /// into the URL unchanged. The payment and resolve paths take no argument.
        /// </summary>
        private const string PaymentPath = "/api/merchant/cash-register/v1/orders/cpqr";
        private const string StatusPath = "/api/merchant/cash-register/v1/orders/{0}";
        private const string RefundPath = "/api/merchant/cash-register/v1/orders/{0}/refund";
        private const string ResolvePath = "/api/merchant/cash-register/v1/quickpay/resolve";
        private const string RollbackPath = "/api/merchant/cash-register/v1/orders/{0}/deactivate";

        private readonly ILogger _logger;
        /// <summary>
        /// Invoked on every read of Configuration, so each request can see settings changed since
        /// the previous call.
        /// </summary>
        private readonly Func<YPayConfiguration> _configurationFactory;
        private readonly IGenericHttpClient.Factory _httpFactory;

        #endregion

        #region Constructor

        /// <summary>
        /// Builds the options with a 20-second timeout and the server known at construction, then
        /// creates the first client. The options object is kept so GetCurrentConfiguration can
        /// change its BaseUrl in place later. Configuration is read twice here, and each read
        /// invokes the factory.
        /// </summary>
        public YPayCashRegisterClient(
            ILogger logger,
            IGenericHttpClient.Factory factory,
            Func<YPayConfiguration> configurationFactory)
        {
            _configurationFactory = configurationFactory;
            _httpFactory = factory;
            _logger = logger;
            _clientOptions =
                new HttpClientOptions
                {
                    BaseUrl = Configuration.Server,
                    Timeout = 20.Seconds()
                };

            _logger.Debug("YPayClient инициализирован на {0}", Configuration.Server);
            _httpClient = factory(_clientOptions);
        }

        #endregion

        /// <summary>
        /// There is no caching: each access calls the factory and may return different settings.
        /// </summary>
        private YPayConfiguration Configuration => _configurationFactory();

        /// <summary>
        /// The same options instance is mutated and passed to the factory again whenever the server
        /// changes, so the timeout set in the constructor carries over.
        /// </summary>
        private HttpClientOptions _clientOptions;
        private IGenericHttpClient _httpClient;

        /// <summary>
        /// Получить настройки для текущего вызова
        /// </summary>
        private YPayConfiguration GetCurrentConfiguration()
        {
            // Read once so the server comparison, the rebuild and the returned headers all use the
            // same snapshot.
            var configuration = Configuration;
            // Example: the options hold server A and the configuration now says B. BaseUrl becomes
            // B and a new client is built. Later calls that still see B skip this branch and reuse
            // that client.
            if (_clientOptions.BaseUrl != configuration.Server)
            {
                _logger.Debug("YPayClient изменён с {0} на {1}", _clientOptions.BaseUrl, configuration.Server);
                _clientOptions.BaseUrl = configuration.Server;
                _httpClient = _httpFactory(_clientOptions);
            }
            return configuration;
        }

        #region Public Methods

        /// <summary>
        /// Сделать оплату с QR кода
        /// </summary>
        public Response<PaymentResponse> Pay(
            string zallaTixTransactionId,
            string quickpayId,
            string posId,
            string cachierId,
            decimal sum,
            string cpqrPayload,
            IOrder order,
            CancellationToken cancellationToken = default)
        {
            // Taken before the try, so an exception from reading configuration reaches the caller
            // instead of being logged.
            var configuration = GetCurrentConfiguration();
            Clients.General.HttpClient.Models.Response<Response<PaymentResponse>> response = null;
            try
            {
                // The body combines the caller's transaction id, sum, QR payload, quickpay, POS
                // and cashier ids.
                var request = new Order(
                    zallaTixTransactionId,
                    sum,
                    1,
                    cpqrPayload,
                    quickpayId,
                    posId,
                    cachierId);
                // .Result blocks until the reply arrives. A faulted task throws here and is
                // handled by the catch below, with response still null.
                response = _httpClient.ExecuteAsync<Response<PaymentResponse>>(
                    x =>
                    {
                        x.Body = request;
                        x.ContentType = Clients.General.HttpClient.ContentType.Json;
                        x.Method = HttpMethod.Post;
                        x.Path = PaymentPath;
                        x.Headers = new Dictionary<string, object>
                        {
                            ["Authorization"] = $"Api-Key {configuration.AuthorizationToken}",
                            ["Software-Authorization"] = configuration.SoftwareAuthorization
                        };
                    },
                    cancellationToken).Result;

                // Example: a 200 reply returns the parsed body with StatusCode set to 200. The
                // body's own fields do not carry the HTTP code, so it is copied from the transport
                // response.
                if (response.IsSuccess)
                {
                    response.Body.StatusCode = (int)response.StatusCode;
                    return response.Body;
                }


                // On a non-success reply, the raw text is parsed into the same wrapper so the
                // API's error details reach the caller, for example with StatusCode 400. If
                // parsing yields nothing, null is returned.
                response.Body = response.BodyRaw.ConvertTo<Response<PaymentResponse>>();
                if (response?.Body != null)
                    response.Body.StatusCode = (int)response.StatusCode;
                return response.Body;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Pay Error");
                // If the HTTP call itself failed, response is null and the method returns null.
                // Otherwise it parses the raw body once more.
                return response?.BodyRaw.ConvertTo<Response<PaymentResponse>>();
            }
        }

        /// <summary>
        /// Запросить статус операции
        /// </summary>
        public Response<StatusResponse> CheckStatus(
            string zallaTixTransactionId,
            CancellationToken cancellationToken = default)
        {
            var configuration = GetCurrentConfiguration();
            Clients.General.HttpClient.Models.Response<Response<StatusResponse>> response = null;
            try
            {
                // This is a GET with the transaction id in the path and no body. Success and error
                // replies are handled as in Pay.
                response = _httpClient.ExecuteAsync<Response<StatusResponse>>(
                    x =>
                    {
                        x.Method = HttpMethod.Get;
                        x.Path = string.Format(StatusPath, zallaTixTransactionId);
                        x.Headers = new Dictionary<string, object>
                        {
                            ["Authorization"] = $"Api-Key {configuration.AuthorizationToken}",
                            ["Software-Authorization"] = configuration.SoftwareAuthorization
                        };
                    },
                    cancellationToken).Result;

                if (response.IsSuccess)
                {
                    response.Body.StatusCode = (int)response.StatusCode;
                    return response.Body;
                }


                response.Body = response.BodyRaw.ConvertTo<Response<StatusResponse>>();
                if (response?.Body != null)
                    response.Body.StatusCode = (int)response.StatusCode;
                return response.Body;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Pay Error");
                return response?.BodyRaw.ConvertTo<Response<StatusResponse>>();
            }
        }

        /// <summary>
        /// Вернуть средства операции
        /// </summary>
        public Response<RefundResponse> Refund(
            string zallaTixTransactionId,
            decimal sum,
            IOrder order,
            CancellationToken cancellationToken = default)
        {
            // Builds a pending refund and sends it at once, so direct refunds and stored ones
            // share one code path.
            return Refund(CreatePendingRefund(zallaTixTransactionId, sum, order), cancellationToken);
        }

        /// <summary>
        /// Captures the refund as JSON so it can be stored and sent later. A new Guid becomes the
        /// external operation id, so resending the same PendingRefund reuses that id. The recorded
        /// CashRegister version lets YPayClientService route the stored refund back to this class.
        /// </summary>
        public PendingRefund CreatePendingRefund(string transactionId, decimal sum, IOrder order)
        {
            return new PendingRefund
            {
                TransactionId = transactionId,
                ApiVersion = Enums.YPayApiVersion.CashRegister,
                RequestJson = JsonConvert.SerializeObject(
                    new RefundRequest
                    {
                        ExternalOperationId = Guid.NewGuid().ToString(),
                        RefundAmount = sum.ToString(CultureInfo.InvariantCulture)
                    })
            };
        }
        
        public Response<RefundResponse> Refund(PendingRefund refund, CancellationToken cancellationToken = default)
        {
            var configuration = GetCurrentConfiguration();
            Clients.General.HttpClient.Models.Response<Response<RefundResponse>> response = null;
            try
            {
                response = _httpClient.ExecuteAsync<Response<RefundResponse>>(
                    x =>
                    {
                        // The stored JSON is turned back into a RefundRequest so the body is sent
                        // exactly as it was created. The amount and operation id are not computed
                        // again.
                        x.Body = JsonConvert.DeserializeObject<RefundRequest>(refund.RequestJson);
                        x.Method = HttpMethod.Put;
                        x.Path = string.Format(RefundPath, refund.TransactionId);
                        x.ContentType = Clients.General.HttpClient.ContentType.Json;
                        x.Headers = new Dictionary<string, object>
                        {
                            ["Authorization"] = $"Api-Key {configuration.AuthorizationToken}",
                            ["Software-Authorization"] = configuration.SoftwareAuthorization
                        };
                    },
                    cancellationToken).Result;

                if (response.IsSuccess)
                {
                    response.Body.StatusCode = (int)response.StatusCode;
                    return response.Body;
                }


                response.Body = response.BodyRaw.ConvertTo<Response<RefundResponse>>();
                if (response?.Body != null)
                    response.Body.StatusCode = (int)response.StatusCode;
                return response.Body;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Pay Error");
                return response?.BodyRaw.ConvertTo<Response<RefundResponse>>();
            }
        }

        /// <summary>
        /// Отменить операцию
        /// </summary>
        public Response<RollbackResponse> Rollback(
            string zallaTixTransactionId,
            CancellationToken cancellationToken = default)
        {
            var configuration = GetCurrentConfiguration();
            Clients.General.HttpClient.Models.Response<Response<RollbackResponse>> response = null;
            try
            {
                // POST to the deactivate path with no body. Reply handling matches Pay.
                response = _httpClient.ExecuteAsync<Response<RollbackResponse>>(
                    x =>
                    {
                        x.Method = HttpMethod.Post;
                        x.Path = string.Format(RollbackPath, zallaTixTransactionId);
                        x.Headers = new Dictionary<string, object>
                        {
                            ["Authorization"] = $"Api-Key {configuration.AuthorizationToken}",
                            ["Software-Authorization"] = configuration.SoftwareAuthorization
                        };
                    },
                    cancellationToken).Result;

                if (response.IsSuccess)
                {
                    response.Body.StatusCode = (int)response.StatusCode;
                    return response.Body;
                }


                response.Body = response.BodyRaw.ConvertTo<Response<RollbackResponse>>();
                if (response?.Body != null)
                    response.Body.StatusCode = (int)response.StatusCode;
                return response.Body;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Pay Error");
                return response?.BodyRaw.ConvertTo<Response<RollbackResponse>>();
            }
        }

        /// <summary>
        /// Отправляем телефон и почту клиента в Яндекс
        /// </summary>
        public async Task SendClientInfo(string clientPhone, string? clientEmail = null, string? code = null,
            CancellationToken cancellationToken = default)
        {
            // Unlike the other requests, this one is awaited rather than blocked on. Failures
            // inside the try are logged and never rethrown to the caller.
            var configuration = GetCurrentConfiguration();
            try
            {
                _logger.Verbose("Sending client info: {0}", configuration.Server);
                // An empty token means the request is never sent. The error is logged without
                // Sentry and the method returns normally.
                if (string.IsNullOrEmpty(configuration.AuthorizationToken))
                {
                    _logger.WithoutSentry().Error("Авторизационный токен пуст, отправка запроса пропущена");
                    return;
                }

                var headers = new Dictionary<string, object>
                {
                    ["Authorization"] = "Api-Key " + configuration.AuthorizationToken,
                    ["Software-Authorization"] = configuration.SoftwareAuthorization
                };
                // The reply is read as plain text and only its success flag is used.
                var response = await _httpClient.ExecuteAsync<string>(
                    x =>
                    {
                        x.Method = HttpMethod.Post;
                        x.Path = ResolvePath;
                        x.Headers = headers;
                        x.ContentType = Clients.General.HttpClient.ContentType.Json;
                        // Blank code or email values are sent as null instead of empty strings.
                        // The phone number is passed through NormalizePhone before sending.
                        x.Body = new ResolveRequest
                        {
                            Code = string.IsNullOrWhiteSpace(code) ? null : code,
                            Email = string.IsNullOrWhiteSpace(clientEmail) ? null : clientEmail,
                            Phone = clientPhone.NormalizePhone()
                        };
                    },
                    cancellationToken
                );

                // Rethrows a failed reply's exception so it reaches the catch below and gets
                // logged.
                if (!response.IsSuccess)
                    throw response.Exception;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Check status Error");
            }
        }

        /// <summary>
        /// Начать сессию и изменить сумму у клиента
        /// </summary>
        /// <param name="cpqrPayload">QR для оплаты</param>
        public Response<StartSessionResponse> StartSession(string id, string cpqrPayload,
            CancellationToken cancellationToken = default)
        {
            var configuration = GetCurrentConfiguration();
            Clients.General.HttpClient.Models.Response<StartSessionResponse> response = null;
            // The two missing-credential checks return null before any request is made. Callers
            // must handle null, as they must for unparseable error bodies.
            if (string.IsNullOrEmpty(configuration.AuthorizationToken))
            {
                _logger.WithoutSentry().Error("Авторизационный токен пуст, создание сессии пропущено");
                return null;
            }

            if (string.IsNullOrEmpty(configuration.SoftwareAuthorization))
            {
                _logger.WithoutSentry().Error("Авторизационный токен кассового ПО пуст, создание сессии пропущено");
                return null;
            }

            try
            {
                // The async call runs on the thread pool and is waited on with
                // GetAwaiter().GetResult(). A failure therefore surfaces as its original
                // exception, not wrapped in an AggregateException.
                response = Task.Run(async () =>
                        await _httpClient.ExecuteAsync<StartSessionResponse>(
                            x =>
                            {
                                x.Method = HttpMethod.Post;
                                x.Path = "/api/merchant/cash-register/v1/cpqr/start-session";
                                x.ContentType = Clients.General.HttpClient.ContentType.Json;
                                x.Body = new StartSessionRequest
                                {
                                    CpqrPayload = cpqrPayload,
                                    QuickpayId = id
                                };
                                x.Headers = new Dictionary<string, object>
                                {
                                    ["Authorization"] = "Api-Key " + configuration.AuthorizationToken,
                                    ["Software-Authorization"] = configuration.SoftwareAuthorization
                                };
                            },
                            cancellationToken))
                    .GetAwaiter().GetResult();

                // This endpoint returns a bare StartSessionResponse. The wrapper is built here
                // with Status "success" and the HTTP code, so callers get the same shape as from
                // the other methods.
                if (response.IsSuccess)
                {
                    return new Response<StartSessionResponse>
                    {
                        StatusCode = (int)response.StatusCode,
                        Status = "success",
                        Data = response.Body
                    };
                }

                // The error reply is parsed as a full wrapper. It is null when the raw text does
                // not parse.
                var resultError = response.BodyRaw.ConvertTo<Response<StartSessionResponse>>();
                if (resultError != null)
                    resultError.StatusCode = (int)response.StatusCode;

                return resultError;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "StartSession Error");
                return response?.BodyRaw.ConvertTo<Response<StartSessionResponse>>();
            }
        }

        /// <summary>
        /// The order id comes first, then an underscore, then the transaction id. Both use the
        /// default hyphenated Guid format, giving 36 + 1 + 36 = 73 characters.
        /// </summary>
        public string GetTransactionId(Guid transactionId, Guid orderId)
        {
            return $"{orderId}_{transactionId}";
        }

        #endregion
    }
