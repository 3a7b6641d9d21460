/*
 * Retries the refunds kept in PendingRefundStore on a timer. Each pass hands every stored refund
 * to PendingRefundRecovery.Process and removes the refund only when that returns true. A false
 * result or an exception leaves the refund in the store for the next pass, and an exception is
 * logged without stopping the rest of the loop. Start begins the timer and Dispose ends it.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Plugin.Sdk.Extensions;
using Serilog;
using ZallaTix.Sdk.Interfaces;
using ZallaTix.Sdk.Services;

namespace ZallaTix.Sdk.Workers
{
    /// <summary>
    /// Settles the refunds left pending when a payment's status could not be read: rolls back or refunds them.
    /// </summary>
    public sealed class RefundWorker : IDisposable
    {
        private readonly ILogger _logger;
        private readonly IYPayClient _yPayClient;
        private readonly PendingRefundStore _refundStore;
        /// <summary>
        /// Holds the timer subscription, so Dispose stops any further passes.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();

        public RefundWorker(ILogger logger, IYPayClient yPayClient, PendingRefundStore refundStore)
        {
            _logger = logger;
            _yPayClient = yPayClient;
            _refundStore = refundStore;
        }

        public void Start(TimeSpan? interval = null)
        {
            // The first tick is due at once, so one pass runs as soon as Start is called, then one
            // every interval, or every minute when no interval is given.
            Observable.Timer(TimeSpan.Zero, interval ?? 1.Minutes())
                .Subscribe(_ => ProcessPendingRefunds())
                .DisposeWith(_disposables);
        }

        private void ProcessPendingRefunds()
        {
            foreach (var refund in _refundStore.GetAll())
            {
                try
                {
                    if (PendingRefundRecovery.Process(_yPayClient, refund))
                    {
                        _refundStore.Remove(refund);
                        _logger.Information("[{worker}] Pending refund {TransactionId} is settled", nameof(RefundWorker), refund.TransactionId);
                    }
                }
                catch (Exception e)
                {
                    _logger.WithoutSentry().Error(e, "[{worker}] Pending refund {TransactionId} is failed", nameof(RefundWorker), refund.TransactionId);
                }
            }
        }

        public void Dispose()
        {
            _disposables?.Dispose();
        }
    }
}
