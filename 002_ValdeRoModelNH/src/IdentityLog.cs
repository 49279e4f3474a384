/*
 * Persisted log row for one identity-provider exchange, holding request and response tokens with
 * their times, the provider, the asserted user and an expiry check. A static query finds the
 * request row for a token.
 */
namespace ValdeRo.Model.NH
{ 
    public class IdentityLog : IdObject
    {
        public virtual string RequestToken { get; set; }

        public virtual System.DateTime? RequestTime { get; set; }

        public virtual string Operation { get; set; }

        public virtual string ResponseToken { get; set; }

        public virtual System.DateTime? ResponseTime { get; set; }

        public virtual string IdentityProvider { get; set; }

        public virtual string UserAsserted { get; set; }

        public virtual string ExpiryCheck { get; set; }

        /// <summary>
        /// The request row logged for this request token and identity provider, or null.
        /// </summary>
        public static IdentityLog FindCorrespondingRequest(string requestToken, string identityProvider, NHibernate.ISession session)
        {
            // Take(1) caps the result at one row, so SingleOrDefault yields the first match even
            // when several rows share the token and provider.
            return session.QueryOver<IdentityLog>()
                .Where(log => log.RequestToken == requestToken && log.IdentityProvider == identityProvider)
                .Take(1)
                .SingleOrDefault();
        }
    }
}
