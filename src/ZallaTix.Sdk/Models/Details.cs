/*
 * Error details from an API reply: a description text and untyped parameters.
 */
using Newtonsoft.Json;

namespace ZallaTix.Sdk.Models
{
    public class Details
    {
        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("params")]
        public object Params { get; set; }
    }
}
