/*
 * Asynchronously processes payment for one order by id and returns a Result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Sdk.Models.Responses;

namespace ZallaTix.Sdk.Interfaces
{
    public interface IYPayPayment
    {
        Task<Result> ProcessPayment(Guid orderId, CancellationToken cancellationToken = default(CancellationToken));
    }
}
