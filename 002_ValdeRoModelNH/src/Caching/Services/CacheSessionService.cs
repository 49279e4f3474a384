using System.Text.Json;

namespace ValdeRo.Model.NH.Caching.Services
{
    /// <summary>
    /// Keeps sign-in sessions in the cache client by user and session id. An entry never outlives
    /// the session's own Expiration, so an expired session is not found here even before it is
    /// deleted from the database.
    /// </summary>
    public class CacheSessionService
    {
        public static readonly TimeSpan SESSION_EXPIRY = TimeSpan.FromMinutes(30);

        private readonly ICacheClient _CacheClient;

        public CacheSessionService(ICacheClient cacheClient)
        {
            _CacheClient = cacheClient;
        }

        public bool IsCacheAvailable => _CacheClient != null && _CacheClient.IsCacheAvailable;

        public static string GetKey(int sessionId, Guid userGuid) => $"session:{userGuid:N}:{sessionId}";

        public UserSession GetSession(int sessionId, Guid userGuid)
        {
            if (!IsCacheAvailable) return null;
            var json = _CacheClient.Get(GetKey(sessionId, userGuid));
            return string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<UserSession>(json);
        }

        /// <summary>
        /// A null or already expired session is not stored. isFromDb marks a session whose values
        /// were just written to the database; either way the cached copy is replaced.
        /// </summary>
        public void SaveSessionToCache(UserSession userSession, bool isFromDb = false)
        {
            if (userSession == null || !IsCacheAvailable) return;
            var left = userSession.Expiration - DateTime.UtcNow;
            if (left <= TimeSpan.Zero)
            {
                _CacheClient.DeleteKey(GetKey(userSession.SessionId, userSession.UserId));
                return;
            }
            _CacheClient.Set(GetKey(userSession.SessionId, userSession.UserId), JsonSerializer.Serialize(userSession), left < SESSION_EXPIRY ? left : SESSION_EXPIRY);
        }

        public void RemoveSessionFromCache(UserSession userSession)
        {
            if (userSession == null) return;
            RemoveSessionFromCache(userSession.SessionId, userSession.UserId);
        }

        public void RemoveSessionFromCache(int sessionId, Guid userGuid)
        {
            if (!IsCacheAvailable) return;
            _CacheClient.DeleteKey(GetKey(sessionId, userGuid));
        }
    }
}
