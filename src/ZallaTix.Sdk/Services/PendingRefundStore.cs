/*
 * Persists a queue of pending refunds as one JSON string under a fixed key in the local cache.
 * Each call reads the whole list, changes it and writes it back while holding a single static
 * lock. Entries are matched by TransactionId and ApiVersion together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Plugin.Sdk.Interfaces;
using ZallaTix.Sdk.Models;

namespace ZallaTix.Sdk.Services;

public class PendingRefundStore
{
    private const string CacheKey = "ZallaTix.PendingRefunds";
    /// <summary>
    /// The lock is static, so all instances of the store take turns on the shared cache key.
    /// </summary>
    private static readonly object SyncRoot = new();
    private readonly ILocalCacheService _localCacheService;

    public PendingRefundStore(ILocalCacheService localCacheService)
    {
        _localCacheService = localCacheService;
    }

    public List<PendingRefund> GetAll()
    {
        // Add and Remove call GetAll while already holding this lock. That works because Monitor
        // locks are re-entrant.
        lock (SyncRoot)
        {
            var json = _localCacheService.Get<string>(CacheKey);
            // A missing key gives an empty list, while JSON that deserializes to null throws.
            return json is null
                ? new List<PendingRefund>()
                : JsonConvert.DeserializeObject<List<PendingRefund>>(json)
                  ?? throw new InvalidOperationException("Не удалось прочитать очередь возвратов ZallaTix");
        }
    }

    public void Add(PendingRefund refund)
    {
        lock (SyncRoot)
        {
            var refunds = GetAll();
            // A duplicate TransactionId/ApiVersion pair is ignored and nothing is written.
            if (refunds.Any(x => x.TransactionId == refund.TransactionId && x.ApiVersion == refund.ApiVersion))
            {
                return;
            }

            refunds.Add(refund);
            Save(refunds);
        }
    }

    public void Remove(PendingRefund refund)
    {
        lock (SyncRoot)
        {
            var refunds = GetAll();
            // Removes every matching entry and saves even when nothing matched.
            refunds.RemoveAll(x => x.TransactionId == refund.TransactionId && x.ApiVersion == refund.ApiVersion);
            Save(refunds);
        }
    }

    private void Save(List<PendingRefund> refunds)
    {
        var json = JsonConvert.SerializeObject(refunds);
        _localCacheService.Insert(CacheKey, json);
        // Reads the value back and throws if the cache returns a different string, so a lost write
        // surfaces as an exception.
        if (_localCacheService.Get<string>(CacheKey) != json)
        {
            throw new InvalidOperationException("Не удалось сохранить очередь возвратов ZallaTix");
        }
    }
}
