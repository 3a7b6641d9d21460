/*
 * Decides whether a stored pending refund can be dropped by reading the payment's status and
 * acting on it, with every client call sharing one token that cancels after one minute. It returns
 * true only when the payment is already in a settled state, or when a refund request succeeds and
 * a second status read reports REFUNDED.
 */
using System;
using ZallaTix.Sdk.Interfaces;
using ZallaTix.Sdk.Models;

namespace ZallaTix.Sdk.Services;

public static class PendingRefundRecovery
{
    public static bool Process(IYPayClient client, PendingRefund refund)
    {
        using var cancellationTokenSource = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(1));
        // GetStatus gives null for a non-200 response or missing data, and null falls to the
        // default branch and returns false.
        var status = GetStatus(client, refund, cancellationTokenSource.Token);
        switch (status)
        {
            case Enums.PaymentStatus.PENDING:
                // A pending payment is rolled back but still yields false, so the entry is not
                // reported as resolved.
                client.Rollback(refund.TransactionId, cancellationTokenSource.Token);
                return false;
            case Enums.PaymentStatus.CONFIRMED:
            case Enums.PaymentStatus.CAPTURED:
                var refundResult = client.Refund(refund, cancellationTokenSource.Token);
                // A null result or a status code outside 200–299 counts as failure.
                if (refundResult is not ({ StatusCode: >= 200 and <= 299 }))
                {
                    return false;
                }

                // The refund request alone is not trusted. Status is read again, and only REFUNDED
                // counts as success.
                return GetStatus(client, refund, cancellationTokenSource.Token) == Enums.PaymentStatus.REFUNDED;
            case Enums.PaymentStatus.VOIDED:
            case Enums.PaymentStatus.FAILED:
            case Enums.PaymentStatus.PARTIALLY_REFUNDED:
            case Enums.PaymentStatus.REFUNDED:
                // Payments in these states need no further action, so the pending refund counts as
                // resolved.
                return true;
            default:
                return false;
        }
    }

    private static Enums.PaymentStatus? GetStatus(
        IYPayClient client,
        PendingRefund refund,
        System.Threading.CancellationToken cancellationToken)
    {
        var status = client.CheckStatus(refund.TransactionId, cancellationToken);
        return status?.StatusCode == 200
            ? status.Data?.Order?.PaymentStatus
            : null;
    }
}
