// Stand-in for the Clients.General.HttpClient library (not served by any registry): options, request and response models.
using System.Net;
using System.Net.Http;

namespace Clients.General.HttpClient.Models.Configurations
{
    public class HttpClientOptions
    {
        public string BaseUrl { get; set; }

        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(100);
    }
}

namespace Clients.General.HttpClient.Models
{
    public class Request
    {
        public string Path { get; set; }

        public HttpMethod Method { get; set; } = HttpMethod.Get;

        public Dictionary<string, object> Headers { get; set; } = new Dictionary<string, object>();

        public ContentType ContentType { get; set; }

        public object Body { get; set; }
    }

    public class Response<T>
    {
        public HttpStatusCode StatusCode { get; set; }

        public bool IsSuccess => (int) StatusCode >= 200 && (int) StatusCode <= 299;

        public string BodyRaw { get; set; }

        public T Body { get; set; }

        public Exception Exception { get; set; }
    }
}
