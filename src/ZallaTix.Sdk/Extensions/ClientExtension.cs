/*
 * Extension methods that pick one phone or email value from a client. The entry flagged main wins,
 * then the first entry, and otherwise the result is null.
 */
using Resto.Front.Api.Data.Brd;
using System.Linq;

namespace ZallaTix.Sdk.Extensions
{
    public static class ClientExtension
    {
        public static string GetPhone(this IClient client)
        {
            // With no main phone this falls back to the first one; an empty list gives null from
            // both calls, so the method returns null.
            var phone = client.Phones.FirstOrDefault(q => q.IsMain) ??
                        client.Phones.FirstOrDefault();
            if (phone == null) return null;
            return phone.Value;
        }

        public static string GetEmail(this IClient client)
        {
            var email = client.Emails.FirstOrDefault(q => q.IsMain) ??
                        client.Emails.FirstOrDefault();
            if (email == null)
                return null;
            return email.Value;
        }
    }
}
