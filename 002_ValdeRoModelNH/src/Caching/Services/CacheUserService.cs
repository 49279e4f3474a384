using System.Text.Json;
using ValdeRo.Model.NH.Caching.Models;

namespace ValdeRo.Model.NH.Caching.Services
{
    /// <summary>
    /// Keeps users in the cache client by id, so an authenticated request can skip the database.
    /// Users read back are detached from any session. With no cache available every call does
    /// nothing and reads find nothing.
    /// </summary>
    public class CacheUserService
    {
        public static readonly TimeSpan USER_EXPIRY = TimeSpan.FromMinutes(30);

        private readonly ICacheClient _CacheClient;

        public CacheUserService(ICacheClient cacheClient)
        {
            _CacheClient = cacheClient;
        }

        public bool IsCacheAvailable => _CacheClient != null && _CacheClient.IsCacheAvailable;

        public static string GetKey(Guid userId) => $"user:{userId:N}";

        public User GetUser(Guid userId)
        {
            if (!IsCacheAvailable) return null;
            var json = _CacheClient.Get(GetKey(userId));
            return string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<CachedUser>(json)?.ToUser();
        }

        /// <summary>
        /// Only the ids found in the cache come back.
        /// </summary>
        public IEnumerable<User> GetUsers(IEnumerable<Guid> userIds)
        {
            if (!IsCacheAvailable) return Enumerable.Empty<User>();
            return userIds.Distinct().Select(GetUser).Where(user => user != null).ToList();
        }

        /// <summary>
        /// A null user has no key and is not stored. isFromDb marks a user whose values were just
        /// written to the database; either way the cached copy is replaced.
        /// </summary>
        public void SaveUserToCache(User user, bool isFromDb = false)
        {
            if (user == null || !IsCacheAvailable) return;
            _CacheClient.Set(GetKey(user.Id), JsonSerializer.Serialize(CachedUser.FromUser(user)), USER_EXPIRY);
        }

        public void SaveUsersToCache(IEnumerable<User> users)
        {
            foreach (var user in users)
            {
                SaveUserToCache(user);
            }
        }

        public void RemoveUserFromCache(User user)
        {
            if (user == null) return;
            RemoveUserFromCache(user.Id);
        }

        public void RemoveUserFromCache(Guid userId)
        {
            if (!IsCacheAvailable) return;
            _CacheClient.DeleteKey(GetKey(userId));
        }
    }
}
