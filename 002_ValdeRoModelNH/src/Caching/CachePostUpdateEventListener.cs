/*
 * Refreshes cached copies after NHibernate flushes an update. An updated User or UserSession is
 * written back into its cache service with isFromDb set, so it replaces what the cache held. The
 * sync and async handlers repeat the same guard and branches, and the async one finishes
 * synchronously.
 */
namespace ValdeRo.Model.NH.Caching
{
    using ValdeRo.Model.NH.Caching.Services;
    using NHibernate.Event;
    using System.Threading;
    using System.Threading.Tasks;

    public class CachePostUpdateEventListener : IPostUpdateEventListener
    {
        private readonly CacheUserService _CacheUserService;
        private readonly CacheSessionService _CacheSessionService;

        public CachePostUpdateEventListener(CacheUserService cacheUserService, CacheSessionService cacheSessionService) 
        {
            _CacheUserService = cacheUserService;
            _CacheSessionService = cacheSessionService;
        }
        
        public void OnPostUpdate(PostUpdateEvent @event)
        {
            // As in the delete listener, only the user service is checked, so both caches are
            // skipped when the user cache is missing or unavailable.
            if (this._CacheUserService is null || this._CacheUserService.IsCacheAvailable is false)
            {
                return;
            }

            if (@event.Entity is User)
            {
                // @event.Entity is the entity instance as it was flushed, so the cache receives
                // the values just written.
                this._CacheUserService.SaveUserToCache((User)@event.Entity, isFromDb: true);
            }

            if (@event.Entity is UserSession)
            {
                this._CacheSessionService.SaveSessionToCache((UserSession)@event.Entity, isFromDb: true);
            }
        }

        public Task OnPostUpdateAsync(PostUpdateEvent @event, CancellationToken cancellationToken)
        {
            if (this._CacheUserService is null || this._CacheUserService.IsCacheAvailable is false)
            {
                // Task.FromResult(0) acts as a finished Task here; the int result cannot be read
                // through the declared Task return type.
                return Task.FromResult(0);
            }

            if (@event.Entity is User)
            {
                this._CacheUserService.SaveUserToCache((User)@event.Entity, isFromDb: true);
            }

            if (@event.Entity is UserSession)
            {
                this._CacheSessionService.SaveSessionToCache((UserSession)@event.Entity, isFromDb: true);
            }

            return Task.FromResult(0);
        }
    }
}
