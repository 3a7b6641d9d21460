/*
 * Turns a payment failure reason code into a fixed Russian sentence describing it, such as
 * insufficient funds, an expired card, a bank rejection, a payment timeout or a cancellation by
 * the buyer or seller.
 */
namespace ZallaTix.Sdk.Extensions;

public static class EnumExtensions
{
    /// <summary>
    /// The switch expression has one explicit arm per listed code, and each arm returns a constant
    /// string, so the method never returns null and never throws.
    /// </summary>
    public static string GetDescription(this Enums.ReasonCode code)
    {
        // Any value without an arm, such as a newly added enum member or an integer cast to the
        // enum, falls to the discard arm and gets the generic unknown-error text.
        return code switch
        {
            Enums.ReasonCode.NOT_ENOUGH_FUNDS => "Недостаточно средств на счете покупателя.",
            Enums.ReasonCode.CARD_LIMIT_EXCEEDED => "Достигнуты лимиты по операциям с картой.",
            Enums.ReasonCode.CARD_EXPIRED => "Истек срок действия карты.",
            Enums.ReasonCode.CARD_OPERATION_NOT_AVAILABLE => "Операция недоступна для этой карты.",
            Enums.ReasonCode.TRANSACTION_ACQUIRING_ERROR =>
                "Платеж отклонен. Попробуйте позже или выберите другой способ оплаты.",
            Enums.ReasonCode.INVALID_CONFIRMATION_CODE => "Неверно введен код подтверждения.",
            Enums.ReasonCode.THREEDS_ERROR => "Ошибка при прохождении 3DS.",
            Enums.ReasonCode.PAYMENT_TIMEOUT => "Время на оплату истекло. Попробуйте снова.",
            Enums.ReasonCode.ORDER_NOT_FOUND => "Заказ не найден.",
            Enums.ReasonCode.MERCHANT_AUTH_ERROR => "Ошибка авторизации продавца.",
            Enums.ReasonCode.INVALID_AMOUNT => "Некорректная сумма заказа.",
            Enums.ReasonCode.RECEIPT_ERROR => "Ошибка создания чека.",
            Enums.ReasonCode.CLIENTS_BANK_REJECT => "Операция отклонена банком покупателя.",
            Enums.ReasonCode.BINDING_NOT_FOUND => "Ошибка привязки карты.",
            Enums.ReasonCode.CARD_CHALLENGE_FAILED => "Не удалось верифицировать карту.",
            Enums.ReasonCode.ISSUER_COUNTRY_NOT_SUPPORTED => "Карта выпущена банком из неподдерживаемой страны.",
            Enums.ReasonCode.ORDER_TTL_REACHED => "Истек срок оплаты по ссылке.",
            Enums.ReasonCode.USER_DID_NOT_START_PAYMENT => "Покупатель не начал процесс оплаты.",
            Enums.ReasonCode.PAYMENT_RETRIED_BY_USER => "Покупатель начал новую попытку оплаты.",
            Enums.ReasonCode.ORDER_CANCELED => "Заказ отменен продавцом.",
            Enums.ReasonCode.USER_CANCELLED_PAYMENT => "Покупатель отменил оплату.",
            _ => "Неизвестная ошибка."
        };
    }
}
