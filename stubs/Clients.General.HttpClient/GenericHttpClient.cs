// Stand-in for the Clients.General.HttpClient library (not served by any registry): the generic JSON client over System.Net.Http.HttpClient.
using System.Net.Http;
using System.Text;
using Clients.General.HttpClient.Interfaces;
using Clients.General.HttpClient.Models;
using Clients.General.HttpClient.Models.Configurations;

namespace Clients.General.HttpClient.Interfaces
{
    public interface IGenericHttpClient
    {
        delegate IGenericHttpClient Factory(HttpClientOptions options);

        Task<Response<T>> ExecuteAsync<T>(Action<Request> configure, CancellationToken cancellationToken = default);
    }

    public interface IGenericHttpClientFactory
    {
        IGenericHttpClient Create(HttpClientOptions options);
    }
}

namespace Clients.General.HttpClient
{
    public class GenericHttpClient : IGenericHttpClient, IDisposable
    {
        private readonly HttpClientOptions _options;
        private readonly ISerializeService _serializeService;
        private readonly System.Net.Http.HttpClient _client;

        public GenericHttpClient(HttpClientOptions options, ISerializeService serializeService)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _serializeService = serializeService ?? new SerializeService();
            _client = new System.Net.Http.HttpClient();
            if (options.Timeout > TimeSpan.Zero)
            {
                _client.Timeout = options.Timeout;
            }
        }

        public async Task<Response<T>> ExecuteAsync<T>(Action<Request> configure, CancellationToken cancellationToken = default)
        {
            var request = new Request();
            configure(request);
            var url = (_options.BaseUrl ?? string.Empty).TrimEnd('/') + "/" + (request.Path ?? string.Empty).TrimStart('/');
            using var message = new HttpRequestMessage(request.Method ?? HttpMethod.Get, url);
            foreach (var header in request.Headers ?? new Dictionary<string, object>())
            {
                if (header.Value != null)
                {
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value.ToString());
                }
            }

            if (request.Body != null)
            {
                message.Content = request.ContentType == ContentType.Json
                    ? new StringContent(_serializeService.Serialize(request.Body), Encoding.UTF8, "application/json")
                    : new StringContent(request.Body.ToString(), Encoding.UTF8);
            }

            using var answer = await _client.SendAsync(message, cancellationToken).ConfigureAwait(false);
            var response = new Response<T>
            {
                StatusCode = answer.StatusCode,
                BodyRaw = answer.Content == null ? null : await answer.Content.ReadAsStringAsync().ConfigureAwait(false)
            };
            if (!response.IsSuccess)
            {
                response.Exception = new HttpRequestException($"{(int) answer.StatusCode} {answer.ReasonPhrase}: {response.BodyRaw}");
                return response;
            }

            try
            {
                response.Body = typeof(T) == typeof(string)
                    ? (T) (object) response.BodyRaw
                    : string.IsNullOrWhiteSpace(response.BodyRaw) ? default : _serializeService.Deserialize<T>(response.BodyRaw);
            }
            catch (Exception exception)
            {
                response.Exception = exception;
            }

            return response;
        }

        public void Dispose() => _client.Dispose();
    }
}
