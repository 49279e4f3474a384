/*
 * Keeps a cache in step with NHibernate deletes. After a User or UserSession row is deleted, the
 * listener removes that entity from the matching cache service. The sync and async handlers run
 * the same checks, and neither one touches the database.
 */
namespace ValdeRo.Model.NH.Caching
{
    using ValdeRo.Model.NH.Caching.Services;
    using NHibernate.Event;
    using System.Threading;
    using System.Threading.Tasks;

    public class CachePostDeleteEventListener : IPostDeleteEventListener
    {
        private readonly CacheUserService _CacheUserService;
        private readonly CacheSessionService _CacheSessionService;

        public CachePostDeleteEventListener(CacheUserService cacheUserService, CacheSessionService cacheSessionService) 
        {
            _CacheUserService = cacheUserService;
            _CacheSessionService = cacheSessionService;
        }

        public void OnPostDelete(PostDeleteEvent @event)
        {
            // The availability check reads only the user service, so when the user cache is absent
            // or off, cached sessions are left as they are too.
            if (this._CacheUserService is null || this._CacheUserService.IsCacheAvailable is false)
            {
                return;
            }

            // Pattern matching skips every other entity type, so deleting an unrelated entity
            // costs only these two type tests.
            if (@event.Entity is User user)
            {
                this._CacheUserService.RemoveUserFromCache(user);
            }

            if (@event.Entity is UserSession usersession)
            {
                this._CacheSessionService.RemoveSessionFromCache(usersession);
            }
        }

        /// <summary>
        /// Does the same work synchronously and returns a task that is already complete, so an
        /// awaiting caller continues at once.
        /// </summary>
        public Task OnPostDeleteAsync(PostDeleteEvent @event, CancellationToken cancellationToken)
        {
            if (this._CacheUserService is null || this._CacheUserService.IsCacheAvailable is false)
            {
                return Task.CompletedTask;
            }

            if (@event.Entity is User user)
            {
                this._CacheUserService.RemoveUserFromCache(user);
            }

            if (@event.Entity is UserSession usersession)
            {
                this._CacheSessionService.RemoveSessionFromCache(usersession);
            }

            return Task.CompletedTask;
        }
    }
}
