/*
 * Holds one process-wide subject for failed quick-pay payments, plus an extension that builds an
 * event from an order id and reason code and pushes it to current subscribers.
 */
using System.Reactive.Subjects;
using ZallaTix.Sdk.Models.Events;

namespace ZallaTix.Sdk.Events;

public static class RxZallaTixEvents
{
    public static ISubject<YandexQuickPayFailedPaymentEvent> QuickPayFailedPaymentEvents =
        new Subject<YandexQuickPayFailedPaymentEvent>();

    public static void Publish(this ISubject<YandexQuickPayFailedPaymentEvent> handler, Guid orderId, string? failedReasonCode)
    {
        handler.OnNext(new()
        {
            OrderId = orderId,
            FailedReasonCode = failedReasonCode
        });
    }
}
