/*
 * Order model for the payment API, with a constructor that builds a one-line sale and a converter
 * for reason codes. Deserialization uses the empty constructor and the JSON keys. The full
 * constructor sets the ids, QR data, currency and a cart whose single item and cart total both
 * carry the whole sum. Money stays in strings, and reasonCode goes through the nested converter,
 * so unexpected text becomes UNKNOWN instead of failing the read.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Globalization;
using ZallaTix.Sdk.Enums;
using ZallaTix.Sdk.Extensions;

namespace ZallaTix.Sdk.Models.YandexModels
{
    public class Order
    {
        [JsonProperty("currencyCode")]
        public string CurrencyCode { get; set; }

        [JsonProperty("cart")]
        public Cart Cart { get; set; }

        [JsonProperty("merchantId")]
        public string MerchantId { get; set; }

        [JsonProperty("orderAmount")]
        public string OrderAmount { get; set; }

        [JsonProperty("orderId")]
        public string OrderId { get; set; }

        [JsonProperty("paymentMethod")]
        public PaymentMethod PaymentMethod { get; set; }

        [JsonProperty("shippingMethod")]
        public object ShippingMethod { get; set; }

        [JsonProperty("metadata")]
        public object Metadata { get; set; }

        /// <summary>
        /// Дата и время создания заказа в формате 2020-12-15T13:52:59.000Z.
        /// </summary>
        [JsonProperty("created")]
        public DateTime? Created { get; set; }

        /// <summary>
        /// Дата и время обновления заказа в формате 2020-12-15T13:52:59.000Z.
        /// </summary>
        [JsonProperty("updated")]
        public DateTime? Updated { get; set; }

        [JsonProperty("paymentStatus")]
        public PaymentStatus? PaymentStatus { get; set; }

        /// <summary>
        /// Код и описание статуса.
        /// </summary>
        [JsonProperty("reason")]
        public object Reason { get; set; }

        [JsonProperty("reasonCode")]
        [JsonConverter(typeof(ReasonCodeConverter))]
        public ReasonCode? ReasonCode { get; set; }

        /// <summary>
        /// URL для перехода на страницу оплаты заказа. 
        /// </summary>
        /// <example>
        /// https://internal.pay.yandex.ru/checkout/v3/widget/payment/&lt;merchant-id&gt;/&lt;order-id&gt;
        /// </example>
        [JsonProperty("paymentUrl")]
        public string PaymentUrl { get; set; }

        [JsonProperty("isPrepayment")]
        public bool IsPrepayment { get; set; }

        [JsonProperty("fiscalContact")]
        public string FiscalContact { get; set; }

        [JsonProperty("splitCode")]
        public string SplitCode { get; set; }

        [JsonProperty("coolingPeriodExpiresAt")]
        public object CoolingPeriodExpiresAt { get; set; }

        /// <summary>
        /// The JSON key quickpaySession is exposed under the name Token.
        /// </summary>
        [JsonProperty("quickpaySession")]
        public string Token { get; set; }

        [JsonProperty("cpqrPayload")]
        public string CpqrPayload { get; set; }

        /// <summary>
        /// Идентификатор сессии Quickpay
        /// </summary>
        [JsonProperty("quickpayId")]
        public string QuickpayId { get; set; }

        [JsonProperty("posId")]
        public string PosId { get; set; }

        [JsonProperty("cashierId")]
        public string CashierId { get; set; }

        /// <summary>
        /// Lets the JSON deserializer create the object and fill it through setters.
        /// </summary>
        public Order()
        {

        }

        /// <summary>
        /// Example: sum 407.66m with count 1 gives one item with ProductId "1", Total "407.66" and
        /// Quantity.Count "1", and a cart total of "407.66". OrderAmount, MerchantId and the
        /// remaining fields stay unset.
        /// </summary>
        public Order(string orderId, decimal sum, int count, string cpqrPayload, string quickpayId, string posId, string cashierId, CultureInfo cultureInfo = null)
        {
            OrderId = orderId;

            Cart = new Cart
            {
                Items = new System.Collections.Generic.List<Item>()
                {
                    new Item()
                    {
                        // Invariant culture always writes a dot separator, and decimal keeps its
                        // scale, so 100.60m becomes "100.60" and 100m becomes "100".
                        Total = sum.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ProductId = "1",
                        Quantity = new Quantity()
                        {
                            Count = count.ToString()
                        },
                        Title="Продажа iiko"
                    }
                },
                Total = new Total()
                {
                    Amount = sum.ToString(System.Globalization.CultureInfo.InvariantCulture)
                }
            };

            CpqrPayload = cpqrPayload;
            QuickpayId = quickpayId;
            PosId = posId;
            CashierId = cashierId;
            // A null culture falls back to the current culture, so on a ru-RU machine this yields
            // RUB.
            CurrencyCode = cultureInfo.GetCurrencyCode();
            PaymentStatus = null;
        }

        /// <summary>
        /// Reads reasonCode leniently: blank or unrecognized strings become UNKNOWN instead of
        /// throwing.
        /// </summary>
        public class ReasonCodeConverter : StringEnumConverter
        {
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                // Если строка пустая - значит возвращаем Null
                if (reader.TokenType == JsonToken.Null)
                {
                    return null;
                }
                // Если строка - воспринимает ее как строку
                if (reader.TokenType == JsonToken.String)
                {
                    // Empty or whitespace text maps to UNKNOWN, not null; only a JSON null token
                    // gives null.
                    var target = reader.Value?.ToString();
                    if (string.IsNullOrWhiteSpace(target))
                    {
                        return Enums.ReasonCode.UNKNOWN;
                    }
                    // Пробуем записать
                    if (Enum.TryParse(target, true, out ReasonCode result))
                    {
                        // Matching ignores case, and a numeric string such as "7" also parses to
                        // that underlying value, even when no member has it.
                        return result;
                    }
                    else
                    {
                        return Enums.ReasonCode.UNKNOWN;
                    }
                }
                // Иначе - просто записываем
                return base.ReadJson(reader, objectType, existingValue, serializer);
            }
        }
    }
}
