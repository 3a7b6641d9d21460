// Stand-in for the Clients.General.HttpClient library (not served by any registry): reading a JSON string into a type.
using Newtonsoft.Json;

namespace Clients.General.HttpClient.Extensions
{
    public static class StringExtensions
    {
        public static T ConvertTo<T>(this string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return default;
            }

            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (JsonException)
            {
                return default;
            }
        }
    }
}
