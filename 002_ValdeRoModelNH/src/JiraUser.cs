/*
 * Persists one settings row per client key, holding an OAuth client id, a shared secret and a base
 * URL, and lets callers look it up, create or update it, and remove it. SaveAsync and DeleteAsync
 * both start from GetFromClientKey, so they act on whatever row that lookup finds.
 */
using System;
using System.Threading.Tasks;
using NHibernate;
using NHibernate.Criterion;

namespace ValdeRo.Model.NH
{
    public class JiraUser
    {
        public virtual int Identity { get; set; }
        public virtual string ClientKey { get; set; }
        public virtual string OauthClientId { get; set; }
        public virtual string SharedSecret { get; set; }
        public virtual string BaseUrl { get; set; }
        public virtual DateTime CreatedOn { get; set; }

        /// <summary>
        /// Compares against the key converted to upper case and returns null when no row matches.
        /// </summary>
        public static JiraUser GetFromClientKey(string clientKey, ISession session)
        {
            var c = session.CreateCriteria<JiraUser>().Add(Restrictions.Eq("ClientKey", clientKey.ToUpper())).UniqueResult<JiraUser>();
            return c;
        }

        /// <summary>
        /// Updates the found row in place, or builds a new one with CreatedOn set to the current
        /// UTC time. An existing row keeps its CreatedOn.
        /// </summary>
        public static async Task SaveAsync(string clientKey, string oauthClientId, string sharedSecret, string baseUrl, ISession session)
        {
            var c = GetFromClientKey(clientKey, session);
            if (c == null)
            {
                c = new JiraUser() { CreatedOn = DateTime.UtcNow };
            }

            c.ClientKey = clientKey;
            c.OauthClientId = oauthClientId;
            c.SharedSecret = sharedSecret;
            c.BaseUrl = baseUrl;

            await session.SaveAsync(c);
        }

        public static async Task DeleteAsync(string clientKey, ISession session)
        {
            var c = GetFromClientKey(clientKey, session);
            if (c != null)
            {
                await session.DeleteAsync(c);
            }
        }
    }
}
