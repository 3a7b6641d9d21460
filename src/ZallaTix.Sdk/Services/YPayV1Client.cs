/*
 * Wraps a version-1 payment HTTP API: creating payment operations with a cart built from an order,
 * polling their result, refunds, cancels, session start and sending customer contact details. Each
 * call reads configuration afresh from the factory and takes a shared HTTP client that is rebuilt
 * when the configured server changes. Every request carries Api-Key and User-Token headers. On a
 * non-success HTTP reply the raw body is parsed into the expected type so its error fields can be
 * read. CreateResponse turns each reply into the SDK's Response<T>. Successful refunds are
 * remembered in memory so later status checks report REFUNDED.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Clients.General.HttpClient;
using Clients.General.HttpClient.Extensions;
using Clients.General.HttpClient.Interfaces;
using Clients.General.HttpClient.Models.Configurations;
using Newtonsoft.Json;
using Plugin.Sdk.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Serilog;
using ZallaTix.Sdk.Enums;
using ZallaTix.Sdk.Extensions;
using ZallaTix.Sdk.Models;
using ZallaTix.Sdk.Models.YandexModels;
using ZallaTix.Sdk.Models.YandexV1Models;
using ZallaTix.Sdk.Interfaces;

namespace ZallaTix.Sdk.Services
{
	/// <summary>
	/// Holds a cached HTTP client and the refunded-transaction set, so both live only as long as
	/// this instance.
	/// </summary>
	public class YPayV1Client : IYPayClient
	{
		private const string PaymentPath = "/api/v1/cpqr/operation/create";

		/// <summary>
		/// The {0} placeholder is filled in CheckStatus with the escaped transaction id.
		/// </summary>
		private const string StatusPath = "/api/v1/cpqr/operation/result?client_transaction={0}";

		private const string RefundPath = "/api/v1/cpqr/operation/return";

		/// <summary>
		/// Shares the configured base URL with the other paths but sits under a different prefix.
		/// </summary>
		private const string ResolvePath = "/api/merchant/cash-register/v1/quickpay/resolve";

		private const string RollbackPath = "/api/v1/cpqr/operation/cancel";

		private const string StartSessionPath = "/api/v1/cpqr/start_session";

		private readonly ILogger _logger;

		/// <summary>
		/// Invoked on every call, so configuration changes take effect without recreating this
		/// client.
		/// </summary>
		private readonly Func<YPayConfiguration> _configurationFactory;

		private readonly IGenericHttpClient.Factory _httpFactory;

		/// <summary>
		/// Guards _httpClient and _server together so a thread never sees a client paired with the
		/// wrong server.
		/// </summary>
		private readonly object _clientLock = new object();

		private IGenericHttpClient _httpClient;

		/// <summary>
		/// Server string the cached client was built for, compared by plain string equality.
		/// </summary>
		private string _server;

		/// <summary>
		/// Used as a concurrent set. Keys are transaction ids refunded successfully through this
		/// instance, and values are always 0. Nothing is persisted, so a new instance starts empty.
		/// </summary>
		private readonly ConcurrentDictionary<string, byte> _refundedTransactions = new ConcurrentDictionary<string, byte>();

		public YPayV1Client(ILogger logger, IGenericHttpClient.Factory factory, Func<YPayConfiguration> configurationFactory)
		{
			_logger = logger;
			_httpFactory = factory;
			_configurationFactory = configurationFactory;
		}

		/// <summary>
		/// Returns the cached client, or builds one with a 20-second timeout when none exists or
		/// the server differs. For example, a change from server A to server B replaces the client
		/// on the next call.
		/// </summary>
		private IGenericHttpClient GetHttpClient(ApiV1Configuration configuration)
		{
			lock (_clientLock)
			{
				if (_httpClient == null || _server != configuration.Server)
				{
					_httpClient = _httpFactory(new HttpClientOptions
					{
						BaseUrl = configuration.Server,
						Timeout = 20.Seconds()
					});
					_server = configuration.Server;
				}

				return _httpClient;
			}
		}

		/// <summary>
		/// Sends a create-operation request with the cart from GetCart and blocks on .Result. It
		/// returns null after logging any exception, including failures while building the cart, so
		/// callers must handle null.
		/// </summary>
		public Response<PaymentResponse> Pay(string zallaTixTransactionId, string quickpayId, string posId, string cachierId, decimal sum, string cpqrPayload, IOrder order, CancellationToken cancellationToken = default)
		{
			Clients.General.HttpClient.Models.Response<CreateOperationV1Response> response = null;
			try
			{
				var configuration = _configurationFactory().ApiV1;
				var httpClient = GetHttpClient(configuration);
				var request = new CreateOperationV1Request()
				{
					PosId = posId,
					CashierId = cachierId,
					CpqrPayload = cpqrPayload,
					QuickpayId = quickpayId,
					ClientTransaction = zallaTixTransactionId,
					Cost = sum,
					Comment = "Продажа iiko",
					Cart = GetCart(order)
				};
				response = httpClient.ExecuteAsync<CreateOperationV1Response>(r => 
				{
					r.Body = request;
					r.ContentType = ContentType.Json;
					r.Method = HttpMethod.Post;
					r.Path = PaymentPath;
					r.Headers = GetHeaders(configuration);
				}, cancellationToken).Result;
				// Parses the error body from raw text so its CodeError and Error reach
				// CreateResponse.
				if (!response.IsSuccess)
				{
					response.Body = response.BodyRaw.ConvertTo<CreateOperationV1Response>();
				}
				var content = new PaymentResponse()
				{
					QuickPayPaymentStatus = response.Body?.PaymentStatus
				};
				// CreateResponse decides the final status. QuickPayPaymentStatus is null when the
				// body is missing.
				return CreateResponse(response.Body, content, response.IsSuccess, (int) response.StatusCode);
			}
			catch (Exception exception)
			{
				_logger.Error(exception, "Pay Error");
				return null;
			}
		}

		/// <summary>
		/// Polls the operation result and folds the HTTP outcome and body into an Order carrying a
		/// payment status and a reason code. Returns null after logging any exception.
		/// </summary>
		public Response<StatusResponse> CheckStatus(string zallaTixTransactionId, CancellationToken cancellationToken = default)
		{
			Clients.General.HttpClient.Models.Response<OperationResultV1Response> response = null;
			try
			{
				var configuration = _configurationFactory().ApiV1;
				response = GetHttpClient(configuration).ExecuteAsync<OperationResultV1Response>(r =>
				{
					r.Method = HttpMethod.Get;
					// Escaping keeps characters such as & or spaces in the id from breaking the
					// query string.
					r.Path = string.Format(StatusPath, Uri.EscapeDataString(zallaTixTransactionId));
					r.Headers = GetHeaders(configuration);
				}, cancellationToken).Result;
				if (!response.IsSuccess)
				{
					response.Body = response.BodyRaw.ConvertTo<OperationResultV1Response>();
				}
				var order = new Order()
				{
					OrderId = zallaTixTransactionId,
					PaymentStatus = GetPaymentStatus(zallaTixTransactionId, response.Body),
					ReasonCode = GetReasonCode(response.Body)
				};
				
				var content = new StatusResponse()
				{
					Order = order
				};
				return CreateResponse(response.Body, content, response.IsSuccess, (int) response.StatusCode);
			}
			catch (Exception exception)
			{
				_logger.Error(exception, "Check status Error");
				return null;
			}
		}

		/// <summary>
		/// Builds the pending refund and sends it at once, with the same outcome as the
		/// PendingRefund overload.
		/// </summary>
		public Response<RefundResponse> Refund(string zallaTixTransactionId, decimal sum, IOrder order, CancellationToken cancellationToken = default)
		{
			return Refund(CreatePendingRefund(zallaTixTransactionId, sum, order), cancellationToken);
		}

		/// <summary>
		/// Serializes the return request so it can be stored and sent later through
		/// Refund(PendingRefund). RefundId equals the transaction id, so repeated refunds of one
		/// transaction carry the same RefundId.
		/// </summary>
		public PendingRefund CreatePendingRefund(string transactionId, decimal sum, IOrder order)
		{
			var request = new ReturnOperationV1Request
			{
				ClientTransaction = transactionId,
				Cost = sum,
				RefundId = GetRefundId(transactionId, sum)
			};

			return new PendingRefund
			{
				TransactionId = transactionId,
				ApiVersion = YPayApiVersion.V1,
				RequestJson = JsonConvert.SerializeObject(request)
			};
		}

		public Response<RefundResponse> Refund(PendingRefund refund, CancellationToken cancellationToken = default)
		{
			Clients.General.HttpClient.Models.Response<ApiV1Response> response = null;
			try
			{
				var configuration = _configurationFactory().ApiV1;
				var httpClient = GetHttpClient(configuration);
				// ClientTransaction is overwritten after deserializing, so refund.TransactionId
				// wins over whatever the stored JSON holds.
				var request = JsonConvert.DeserializeObject<ReturnOperationV1Request>(refund.RequestJson);
				request.ClientTransaction = refund.TransactionId;
				response = httpClient.ExecuteAsync<ApiV1Response>(r =>
				{
					r.Body = request;
					r.ContentType = ContentType.Json;
					r.Method = HttpMethod.Post;
					r.Path = RefundPath;
					r.Headers = GetHeaders(configuration);
				}, cancellationToken).Result;
				if (!response.IsSuccess)
				{
					response.Body = response.BodyRaw.ConvertTo<ApiV1Response>();
				}

				// Records the transaction only when HTTP succeeded and the body has no error, so a
				// failed refund leaves later status checks unaffected.
				if (IsApiSuccess(response.Body, response.IsSuccess))
				{
					_refundedTransactions[refund.TransactionId] = 0;
				}

				return CreateResponse(response.Body, new RefundResponse(), response.IsSuccess, (int) response.StatusCode);
			}
			catch (Exception exception)
			{
				_logger.Error(exception, "Refund Error");
				return null;
			}
		}

		/// <summary>
		/// Posts a cancel carrying only the transaction id. Returns null after logging any
		/// exception.
		/// </summary>
		public Response<RollbackResponse> Rollback(string zallaTixTransactionId, CancellationToken cancellationToken = default)
		{
			Clients.General.HttpClient.Models.Response<ApiV1Response> response = null;
			try
			{
				var configuration = _configurationFactory().ApiV1;
				response = GetHttpClient(configuration).ExecuteAsync<ApiV1Response>(r =>
				{
					r.Body = new OperationV1Request()
					{
						ClientTransaction = zallaTixTransactionId
					};
					r.ContentType = ContentType.Json;
					r.Method = HttpMethod.Post;
					r.Path = RollbackPath;
					r.Headers = GetHeaders(configuration);
				}, cancellationToken).Result;
				if (!response.IsSuccess)
				{
					response.Body = response.BodyRaw.ConvertTo<ApiV1Response>();
				}

				return CreateResponse(response.Body, new RollbackResponse(), response.IsSuccess, (int) response.StatusCode);
			}
			catch (Exception exception)
			{
				_logger.Error(exception, "Rollback Error");
				return null;
			}
		}

		/// <summary>
		/// Awaits the request rather than blocking. It never propagates errors: failures are
		/// logged, and the call is skipped when UserToken is empty. A blank email or code is sent
		/// as null, and the phone is normalized.
		/// </summary>
		public async Task SendClientInfo(string clientPhone, string clientEmail = null, string code = null, CancellationToken cancellationToken = default)
		{
			try
			{
				var configuration = _configurationFactory().ApiV1;
				var httpClient = GetHttpClient(configuration);
				_logger.Verbose("Sending client info: {0}", configuration.Server);
				if (string.IsNullOrEmpty(configuration.UserToken))
				{
					_logger.WithoutSentry().Error("Авторизационный токен пуст, отправка запроса пропущена");
					return;
				}

				var response = await httpClient.ExecuteAsync<string>(r =>
				{
					r.Method = HttpMethod.Post;
					r.Path = ResolvePath;
					r.Headers = GetHeaders(configuration);
					r.ContentType = ContentType.Json;
					r.Body = new ResolveRequest()
					{
						Code = string.IsNullOrWhiteSpace(code) ? null : code,
						Email = string.IsNullOrWhiteSpace(clientEmail) ? null : clientEmail,
						Phone = clientPhone.NormalizePhone()
					};
				}, cancellationToken);
				if (!response.IsSuccess)
				{
					// Rethrows the response's own exception so the single catch below logs it.
					throw response.Exception;
				}
			}
			catch (Exception exception)
			{
				_logger.Error(exception, "Send client info Error");
			}
		}

		/// <summary>
		/// Both token checks run before the try block and return null when either token is empty.
		/// After that, any exception is logged and null is returned.
		/// </summary>
		public Response<StartSessionResponse> StartSession(string id, string cpqrPayload, CancellationToken cancellationToken = default)
		{
			Clients.General.HttpClient.Models.Response<StartSessionV1Response> response = null;

			var configuration = _configurationFactory().ApiV1;
			if (string.IsNullOrEmpty(configuration.UserToken))
			{
				_logger.WithoutSentry().Error("Авторизационный токен пуст, создание сессии пропущено");
				return null;
			}

			if (string.IsNullOrEmpty(configuration.ApiKey))
			{
				_logger.WithoutSentry().Error("Авторизационный токен кассового ПО пуст, создание сессии пропущено");
				return null;
			}

			try
			{
				var httpClient = GetHttpClient(configuration);
				// Task.Run runs the request on a thread-pool thread, and GetResult blocks until it
				// finishes. GetResult rethrows the original exception rather than an
				// AggregateException.
				response = Task.Run(async () =>
				{
					return await httpClient.ExecuteAsync<StartSessionV1Response>(r =>
					{
						r.Method = HttpMethod.Post;
						r.Path = StartSessionPath;
						r.ContentType = ContentType.Json;
						r.Body = new StartSessionV1Request
						{
							CpqrPayload = cpqrPayload,
							QuickpayId = id
						};
						r.Headers = GetHeaders(configuration);
					}, cancellationToken);
				}).GetAwaiter().GetResult();
				if (!response.IsSuccess)
				{
					response.Body = response.BodyRaw.ConvertTo<StartSessionV1Response>();
				}
				
				var content = new StartSessionResponse
				{
					QuickpayId = response.Body?.QuickpayId,
					MerchantPayload = response.Body?.MerchantPayload
				};
				// Also requires a QuickpayId. For example, HTTP 200 with no error but no
				// QuickpayId yields Status "fail". StatusCode stays 200 because httpSuccess passed
				// to CreateResponse is false.
				var isSuccess = IsApiSuccess(response.Body, response.IsSuccess) && response.Body?.QuickpayId != null;
				return CreateResponse(response.Body, content, isSuccess, (int) response.StatusCode);
			}
			catch (Exception exception)
			{
				_logger.Error(exception, "StartSession Error");
				return null;
			}
		}

		/// <summary>
		/// Maps each order item to cart lines: product, compound and service items, each followed
		/// by its modifiers as separate lines. Other item kinds add nothing.
		/// </summary>
		private CartV1 GetCart(IOrder order)
		{
			var cart = new CartV1
			{
				Items = new List<CartItemV1>()
			};

			foreach (var orderItem in order.Items)
			{
				if (orderItem is IOrderProductItem item)
				{
					// UnitPrice is derived from the line total. For example, ResultSum 300 for
					// Amount 2 gives 150.
					cart.Items.Add(new CartItemV1
					{
						ProductId = item.Id.ToString(),
						Title = item.Product.Name,
						Description = item.Product.Description,
						Quantity = new QuantityV1
						{
							Count = item.Amount
						},
						Cost = item.ResultSum,
						UnitPrice = item.ResultSum / item.Amount
					});
					AddModifiers(cart, item.AssignedModifiers);
				}
				else if (orderItem is IOrderCompoundItem compoundItem)
				{
					// A second component means a split item, so each half gets half the amount.
					// For example, Amount 1 with a component ResultSum of 200 gives Count 0.5 and
					// UnitPrice 400.
					var halfAmount = compoundItem.SecondaryComponent != null;
					var amount = halfAmount ? compoundItem.Amount / 2 : compoundItem.Amount;
					cart.Items.Add(new CartItemV1
					{
						ProductId = compoundItem.PrimaryComponent.Id.ToString(),
						Title = compoundItem.PrimaryComponent.Product.Name,
						Description = compoundItem.PrimaryComponent.Product.Description,
						Quantity = new QuantityV1
						{
							Count = amount
						},
						Cost = compoundItem.PrimaryComponent.ResultSum,
						UnitPrice = compoundItem.PrimaryComponent.ResultSum / amount
					});
					AddModifiers(cart, compoundItem.PrimaryComponent.Modifiers, halfAmount);

					if (compoundItem.SecondaryComponent != null)
					{
						cart.Items.Add(new CartItemV1
						{
							ProductId = compoundItem.SecondaryComponent.Id.ToString(),
							Title = compoundItem.SecondaryComponent.Product.Name,
							Description = compoundItem.SecondaryComponent.Product.Description,
							Quantity = new QuantityV1
							{
								Count = amount
							},
							Cost = compoundItem.SecondaryComponent.ResultSum,
							UnitPrice = compoundItem.SecondaryComponent.ResultSum / amount
						});
						AddModifiers(cart, compoundItem.SecondaryComponent.Modifiers, halfAmount);
					}

					// Common modifiers are added once per compound item, after both components and
					// their own modifiers.
					AddModifiers(cart, compoundItem.CommonModifiers, halfAmount);
				}
				else if (orderItem is IOrderServiceItem serviceItem)
				{
					// A service is always one unit whose unit price equals its total.
					cart.Items.Add(new CartItemV1
					{
						ProductId = serviceItem.Id.ToString(),
						Title = serviceItem.Service.Name,
						Description = serviceItem.Service.Description,
						Quantity = new QuantityV1
						{
							Count = 1
						},
						Cost = serviceItem.ResultSum,
						UnitPrice = serviceItem.ResultSum
					});
				}
			}

			return cart;
		}

		/// <summary>
		/// With halfAmount set, both the count and the unit-price divisor are halved. For example,
		/// Amount 2 and ResultSum 60 give Count 1 and UnitPrice 60.
		/// </summary>
		private void AddModifiers(CartV1 cart, IReadOnlyList<IOrderModifierItem> modifiers, bool halfAmount = false)
		{
			foreach (var modifier in modifiers)
			{
				cart.Items.Add(new CartItemV1
				{
					ProductId = modifier.Id.ToString(),
					Title = modifier.Product.Name,
					Description = modifier.Product.Description,
					Quantity = new QuantityV1
					{
						Count = halfAmount ? modifier.Amount / 2 : modifier.Amount
					},
					Cost = modifier.ResultSum,
					UnitPrice = modifier.ResultSum / (halfAmount ? modifier.Amount / 2 : modifier.Amount)
				});
			}
		}

		/// <summary>
		/// Built fresh per request from the current configuration. Empty or null token values are
		/// passed through as they are.
		/// </summary>
		private static Dictionary<string, object> GetHeaders(ApiV1Configuration configuration)
		{
			return new Dictionary<string, object>
			{
				{ "Api-Key", configuration.ApiKey },
				{ "User-Token", configuration.UserToken }
			};
		}

		/// <summary>
		/// API success needs HTTP success and an error-free body. When HTTP succeeded but the body
		/// reports an error, StatusCode becomes 400; otherwise the HTTP code is kept. For example,
		/// HTTP 200 with CodeError 505 gives "fail", 400 and "QUICKPAY_BST_TOKEN_ALREADY_USED".
		/// Details exist only when Error is non-blank.
		/// </summary>
		private Response<T> CreateResponse<T>(ApiV1Response source, T data, bool httpSuccess, int httpStatusCode) where T : class
		{
			var apiSuccess = IsApiSuccess(source, httpSuccess);
			var statusCode = apiSuccess ? httpStatusCode : (httpSuccess ? 400 : httpStatusCode);
			return new Response<T>
			{
				StatusCode = statusCode,
				Status = apiSuccess ? "success" : "fail",
				Data = data,
				ReasonCode = GetReasonCode(source?.CodeError),
				Reason = source?.Error,
				Details = string.IsNullOrWhiteSpace(source?.Error)
					? null
					: new Details
					{
						Description = source.Error
					}
			};
		}

		/// <summary>
		/// The checks run in order: a remembered refund, then Status 0 as PENDING, then a failure
		/// with a reason as FAILED. After those, Result true gives CAPTURED, false gives FAILED,
		/// and null gives no status.
		/// </summary>
		private PaymentStatus? GetPaymentStatus(string zallaTixTransactionId, OperationResultV1Response response)
		{
			// The refund mark applies only when the reply has no API error. A null body counts as
			// an error, so it falls through to the later checks.
			if (_refundedTransactions.ContainsKey(zallaTixTransactionId) && !HasApiError(response))
			{
				return PaymentStatus.REFUNDED;
			}

			// Checked before HasPaymentFailure, so Status 0 reports PENDING even when Result is
			// false with a reason code.
			if (response?.Status == 0)
			{
				return PaymentStatus.PENDING;
			}

			if (HasPaymentFailure(response))
			{
				return PaymentStatus.FAILED;
			}

			return response?.Result == null ? null : (PaymentStatus?) (response.Result == true ? PaymentStatus.CAPTURED : PaymentStatus.FAILED);
		}

		/// <summary>
		/// A failure needs both Result false and a non-blank ReasonCode. Result false with no code
		/// is not treated as a failure here.
		/// </summary>
		private static bool HasPaymentFailure(OperationResultV1Response response)
		{
			if (response?.Result == false)
			{
				return !string.IsNullOrWhiteSpace(response.ReasonCode);
			}

			return false;
		}

		/// <summary>
		/// Returns null for a pending reply without failure, or for a successful one. Otherwise the
		/// code is parsed case-insensitively, and a null or unknown code gives default(ReasonCode).
		/// </summary>
		private static ReasonCode? GetReasonCode(OperationResultV1Response response)
		{
			if ((response?.Status == 0 && !HasPaymentFailure(response)) || response?.Result == true)
			{
				return null;
			}

			return Enum.TryParse(response?.ReasonCode, true, out ReasonCode reason) ? reason : default(ReasonCode);
		}

		private static bool IsApiSuccess(ApiV1Response response, bool httpSuccess)
		{
			return httpSuccess && !HasApiError(response);
		}

		/// <summary>
		/// A null body counts as an error, so a successful HTTP reply with an empty body is
		/// reported as "fail" with 400.
		/// </summary>
		private static bool HasApiError(ApiV1Response response)
		{
			return response == null || response.CodeError != null || !string.IsNullOrWhiteSpace(response.Error);
		}

		/// <summary>
		/// Known codes map to names. Unknown codes become their decimal text, for example 508 gives
		/// "508", and null stays null.
		/// </summary>
		private static string GetReasonCode(int? codeError)
		{
			return codeError switch
			{
				500 => "BAD_REQUEST",
				501 => "QUICKPAY_INVALID_BST",
				502 => "QUICKPAY_DISABLED",
				503 => "QUICKPAY_INVALID_PAYMENT_METHOD",
				504 => "QUICKPAY_OPERATION_IN_PROGRESS",
				505 => "QUICKPAY_BST_TOKEN_ALREADY_USED",
				506 => "QUICKPAY_ORDER_FAILED",
				507 => "DATA_ERROR",
				509 => "ACCESS_DENIED",
				510 => "INTERNAL_SERVER_ERROR",
				_ => codeError?.ToString()
			};
		}

		/// <summary>
		/// Returns the transaction id unchanged; the sum does not affect the result.
		/// </summary>
		private static string GetRefundId(string zallaTixTransactionId, decimal sum)
		{
			return zallaTixTransactionId;
		}

		/// <summary>
		/// Returns transactionId in its default hyphenated form. orderId does not affect the
		/// result.
		/// </summary>
		public string GetTransactionId(Guid transactionId, Guid orderId)
		{
			return transactionId.ToString();
		}
	}
}
