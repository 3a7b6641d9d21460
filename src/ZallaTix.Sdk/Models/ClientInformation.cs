/*
 * Partial record holding an order id; ToString gives the whole record as single-line JSON.
 */
using Newtonsoft.Json;
using System;

namespace ZallaTix.Sdk.Models
{
    public partial record ClientInformation
    {

		public Guid OrderId { get; set; }

		public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.None);
        }
    }
}
