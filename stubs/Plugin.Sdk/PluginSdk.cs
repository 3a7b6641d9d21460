// Stand-in for the Plugin.Sdk plug-in framework (not served by any registry): attributes, services and extensions the plug-in uses.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models.CacheOptions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Host;
using Serilog;

namespace Plugin.Sdk.Attributes
{
    /// <summary>Marks a class that the plug-in creates when it starts.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PrecreationAttribute : Attribute { }
}

namespace Plugin.Sdk.Interfaces
{
    public interface IEventsHandler { }

    public interface IExternalDataService
    {
        void SetOrderExternalData(string key, string value, IOrder target);
        string TryGetOrderExternalData(string key, IOrder target);
        void DeleteOrderExternalData(string key, IOrder target);
    }

    public interface ILocalCacheService
    {
        T Get<T>(string key);
        void Insert<T>(string key, T value);
    }
}

namespace Plugin.Sdk.Models.Responses
{
    public class Result
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
        public static Result Success() => new() { IsSuccess = true };
        public static Result Failure(string message) => new() { Message = message };
    }
}

namespace Plugin.Sdk.Models.CacheOptions
{
    public class LocalCacheOptions
    {
        /// <summary>The folder that keeps the cache file.</summary>
        public string Folder { get; set; }
    }
}

namespace Plugin.Sdk.Services
{
    /// <summary>Per-order data kept with the order in iikoFront, so every service sees the same values.</summary>
    public class ExternalDataService : IExternalDataService
    {
        private readonly IOperationService _operationService;
        private readonly ICredentials _credentials;

        public ExternalDataService(IOperationService operationService, ICredentials credentials)
        {
            _operationService = operationService;
            _credentials = credentials;
        }

        public void SetOrderExternalData(string key, string value, IOrder target) =>
            _operationService.AddOrderExternalData(key, value, target, _credentials);

        public string TryGetOrderExternalData(string key, IOrder target) =>
            target == null ? null : _operationService.TryGetOrderExternalDataByKey(target, key);

        public void DeleteOrderExternalData(string key, IOrder target) =>
            _operationService.DeleteOrderExternalData(key, target, _credentials);
    }

    /// <summary>Values kept in a JSON file in the owner's folder, so they outlive a restart.</summary>
    public class LocalCacheService : ILocalCacheService
    {
        private readonly object _sync = new();
        private readonly string _path;

        public LocalCacheService(LocalCacheOptions options)
        {
            Directory.CreateDirectory(options.Folder);
            _path = Path.Combine(options.Folder, "local-cache.json");
        }

        private JObject Read() => File.Exists(_path) ? JObject.Parse(File.ReadAllText(_path)) : new JObject();

        public T Get<T>(string key)
        {
            lock (_sync)
            {
                var token = Read()[key];
                return token == null ? default : token.ToObject<T>();
            }
        }

        public void Insert<T>(string key, T value)
        {
            lock (_sync)
            {
                var cache = Read();
                cache[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                File.WriteAllText(_path, cache.ToString());
            }
        }
    }
}

namespace Plugin.Sdk.Extensions
{
    public static class TimeExtensions
    {
        public static TimeSpan Seconds(this int value) => TimeSpan.FromSeconds(value);
        public static TimeSpan Minutes(this int value) => TimeSpan.FromMinutes(value);
        public static TimeSpan Days(this int value) => TimeSpan.FromDays(value);
    }

    public static class LoggerExtensions
    {
        /// <summary>Marks the events of this logger as not to be sent to Sentry.</summary>
        public static ILogger WithoutSentry(this ILogger logger) => logger.ForContext("SkipSentry", true);
    }

    public static class JsonExtensions
    {
        public static string ToJson(this object value, Formatting formatting = Formatting.None) =>
            JsonConvert.SerializeObject(value, formatting);

        public static T GetObjectFromJson<T>(this string json) => JsonConvert.DeserializeObject<T>(json);
    }
}

namespace Plugin.Sdk.Extensions.Operations
{
    public static class OperationServiceExtensions
    {
        /// <summary>Runs <paramref name="edit"/> in the context of the order open on screen; false when none is open.</summary>
        public static bool TryEditCurrentOrder(this IOperationService operationService, Action<(IOperationService os, IOrder order)> edit)
        {
            // The framework reaches the open order through the host that runs it.
            if (PluginContext.Notifications is not FrontHost { CurrentOrder: { } order } host)
                return false;

            edit((host.EditContext, order));
            return true;
        }

        public static IDisposable RegisterExternalOperation<TIn, TOut>(this IOperationService operationService,
            string serviceName, string operationName, Func<(TIn data, string caller, int attempt, Guid callId), TOut> callback, ILogger logger)
        {
            return operationService.RegisterExternalOperation(serviceName, operationName, (json, caller) =>
            {
                logger?.Information("[{service}:{operation}] Called by {caller}", serviceName, operationName, caller);
                return callback((json.GetObjectFromJson<TIn>(), caller, 1, Guid.NewGuid())).ToJson();
            });
        }

        public static IClient TryGetClientByPhone(this IOperationService operationService, string phone, ICredentials credentials) =>
            operationService.SearchClients(phone, credentials, SearchType.Equals, ClientFields.Phone).FirstOrDefault();

        public static bool AddClientToOrder(this IOperationService operationService, IOrder order, IClient client, ICredentials credentials)
        {
            if (order.CustomerIds.Contains(client.Id))
                return false;
            var session = operationService.CreateEditSession();
            session.AddClientToOrder(client, order);
            operationService.SubmitChanges(session, credentials);
            return true;
        }
    }
}
