// Stand-in for the Clients.General.HttpClient library (not served by any registry): JSON options and the serialise service.
using Newtonsoft.Json;

namespace Clients.General.HttpClient
{
    public enum ContentType
    {
        None,
        Json
    }

    public class JsonConvertOptions
    {
        public Formatting Formatting { get; set; } = Formatting.None;

        public NullValueHandling NullValueHandling { get; set; } = NullValueHandling.Include;
    }

    public interface ISerializeService
    {
        string Serialize(object value);

        T Deserialize<T>(string json);
    }

    public class SerializeService : ISerializeService
    {
        private readonly JsonSerializerSettings _settings;

        public SerializeService(JsonConvertOptions options = null)
        {
            options ??= new JsonConvertOptions();
            _settings = new JsonSerializerSettings { Formatting = options.Formatting, NullValueHandling = options.NullValueHandling };
        }

        public string Serialize(object value) => JsonConvert.SerializeObject(value, _settings);

        public T Deserialize<T>(string json) => JsonConvert.DeserializeObject<T>(json, _settings);
    }
}
