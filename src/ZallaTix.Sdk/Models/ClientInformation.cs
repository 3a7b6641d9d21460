using Newtonsoft.Json;
using System;

namespace ZallaTix.Sdk.Models
{
    public class ClientInformation
    {
        public string Phone { get; set; }
        public string Email { get; set; }
        public string Code { get; set; }

		public Guid OrderId { get; set; }

		public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.None);
        }
    }
}
