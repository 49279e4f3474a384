/*
 * Looks up session rows by their Guid id, by a numeric session id paired with a user id, or by
 * expiry. The single-row lookups return null when nothing matches.
 */
using System;
using System.Collections.Generic;
using NHibernate;

namespace ValdeRo.Model.NH
{
    public class UserSession : IdObject
    {
        public virtual int SessionId { get; set; }
        
        public virtual Guid UserId { get; set; }
        
        public virtual DateTime Expiration { get; set; }

        public static UserSession GetFromGuid(Guid guid, ISession session)
        {
            return session.QueryOver<UserSession>()
                .Where(uSession => uSession.Id == guid)
                .SingleOrDefault();
        }

        public static UserSession GetFromSessionIdAndUserGuid(int sessionId, Guid userGuid, ISession session)
        {
            return session.QueryOver<UserSession>()
                .Where(uSession => uSession.SessionId == sessionId && uSession.UserId == userGuid)
                .SingleOrDefault();
        }

        public static IList<UserSession> GetExpiredSessions(ISession session)
        {
            // Expiration is compared against the UTC time at which the query is built, so a row
            // expiring at exactly that instant is not returned.
            return session.QueryOver<UserSession>()
                .Where(uSession => uSession.Expiration < DateTime.UtcNow)
                .List();
        }
    }
}
