/*
 * Request body carrying a phone, email and code, serialized under lowercase JSON keys.
 */
using Newtonsoft.Json;

namespace ZallaTix.Sdk.Models
{
    public class ResolveRequest
    {
        [JsonProperty("phone")]        
        public string Phone { get; set; }

        [JsonProperty("email")]        
        public string Email { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }
    }
}
