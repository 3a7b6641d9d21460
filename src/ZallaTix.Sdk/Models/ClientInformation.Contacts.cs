/*
 * JSON maps the one-letter keys p, e and c to the init-only Phone, Email and Code.
 */
using Newtonsoft.Json;

namespace ZallaTix.Sdk.Models
{
    public partial record ClientInformation
    {
        [JsonProperty("p")]
        public string Phone { get; init; }

        [JsonProperty("e")]
        public string Email { get; init; }

        [JsonProperty("c")]
        public string Code { get; init; }
    }
}
