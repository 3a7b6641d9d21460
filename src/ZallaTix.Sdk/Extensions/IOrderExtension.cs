/*
 * Stores per-order values in two places. The guest email goes into an in-memory LazyCache entry
 * keyed by order id. The quick-pay id and the token client id go into order external data through
 * IExternalDataService under fixed keys. Only the token client id has a method that deletes it.
 */
using LazyCache;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;

namespace ZallaTix.Sdk.Extensions;

public static class IOrderExtension
{
    /// <summary>
    /// The key prefixes a fixed suffix with the order id, so every order gets its own entry; for
    /// example, order id X gives "X:ZallaTixGuestEmail".
    /// </summary>
    private static string ZallaTixGuestEmailDataKey(this IOrder order) =>
        $"{order.Id}:ZallaTixGuestEmail";

    public static void SaveGuestEmail(this IOrder order, string email, IAppCache appCache)
    {
        appCache.Add(order.ZallaTixGuestEmailDataKey(), email);
    }

    public static string? GetGuestEmail(this IOrder order, IAppCache appCache)
    {
        // A cached value that is null, empty or whitespace comes back as null, so callers need
        // only a null check.
        return appCache.Get<string>(order.ZallaTixGuestEmailDataKey()) switch
        {
            { } email when !string.IsNullOrWhiteSpace(email) => email,
            _ => default
        };
    }

    /// <summary>
    /// These key strings are stored with the order, so renaming one leaves values saved under the
    /// old name unreachable.
    /// </summary>
    private const string QuickpayIdDataKey = "YandexSessionQuickpayId";

    public static void SetQuickPayId(this IOrder order, string quickpayId,
        IExternalDataService externalDataService)
    {
        externalDataService
            .SetOrderExternalData(key: QuickpayIdDataKey, value: quickpayId, target: order);
    }

    public static string? GetQuickPayId(this IOrder order,
        IExternalDataService externalDataService)
    {
        return externalDataService.TryGetOrderExternalData(key: QuickpayIdDataKey, target: order);
    }

    private const string TokenClientIdDataKey = "YandexSessionTokenClientId";

    public static void SetTokenClientId(this IOrder order, string tokenClientId,
        IExternalDataService externalDataService)
    {
        externalDataService
            .SetOrderExternalData(key: TokenClientIdDataKey, value: tokenClientId, target: order);
    }

    /// <summary>
    /// Deletes the stored value instead of overwriting it, so a later GetTokenClientId reads from
    /// an empty key.
    /// </summary>
    public static void ClearTokenClientId(this IOrder order, IExternalDataService externalDataService)
    {
        externalDataService
            .DeleteOrderExternalData(key: TokenClientIdDataKey, target: order);
    }

    public static string? GetTokenClientId(this IOrder order,
        IExternalDataService externalDataService)
    {
        return externalDataService.TryGetOrderExternalData(key: TokenClientIdDataKey, target: order);
    }
}
