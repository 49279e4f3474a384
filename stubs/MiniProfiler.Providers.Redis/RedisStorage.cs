// Stands in for the MiniProfiler.Providers.Redis package (not served here): the RedisStorage that
// 020 makes from its Redis connection string. Profiles are kept in Redis as MiniProfiler's own JSON
// under "<prefix><id>", listed by start time in a sorted set, and each user's unviewed ids in a set;
// everything written expires after CacheDuration.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using StackExchange.Profiling.Internal;
using StackExchange.Redis;

namespace StackExchange.Profiling.Storage
{
    public class RedisStorage : IAsyncStorage
    {
        private readonly Lazy<ConnectionMultiplexer> _Connection;

        public RedisStorage(string connectionString)
        {
            _Connection = new Lazy<ConnectionMultiplexer>(() => ConnectionMultiplexer.Connect(connectionString));
        }

        public string ProfilerResultKeyPrefix { get; set; } = "MiniProfilerResult_";
        public string ProfilerResultUnviewedSetKeyPrefix { get; set; } = "MiniProfilerResultUnviewedSet_";
        public string ProfilerResultSetKey { get; set; } = "MiniProfilerResultSet";
        public TimeSpan CacheDuration { get; set; } = TimeSpan.FromDays(1);

        private IDatabase Database => _Connection.Value.GetDatabase();

        private static double Score(DateTime date) => date.ToUniversalTime().Ticks;

        public IEnumerable<Guid> List(int maxResults, DateTime? start = null, DateTime? finish = null, ListResultsOrder orderBy = ListResultsOrder.Descending)
        {
            var order = orderBy == ListResultsOrder.Descending ? Order.Descending : Order.Ascending;
            var ids = Database.SortedSetRangeByScore(ProfilerResultSetKey,
                start.HasValue ? Score(start.Value) : double.NegativeInfinity,
                finish.HasValue ? Score(finish.Value) : double.PositiveInfinity,
                Exclude.None, order, 0, maxResults);
            return ids.Select(id => Guid.Parse((string)id)).ToList();
        }

        /// <summary>
        /// Like every Async method of this stub, this runs the blocking call and hands back an
        /// already finished task, so the caller's thread waits on Redis; the package's own async
        /// methods await the async StackExchange.Redis calls instead.
        /// </summary>
        public Task<IEnumerable<Guid>> ListAsync(int maxResults, DateTime? start = null, DateTime? finish = null, ListResultsOrder orderBy = ListResultsOrder.Descending)
        {
            return Task.FromResult(List(maxResults, start, finish, orderBy));
        }

        public void Save(MiniProfiler profiler)
        {
            if (profiler == null) return;
            Database.StringSet(ProfilerResultKeyPrefix + profiler.Id.ToString(), profiler.ToJson(), CacheDuration);
            Database.SortedSetAdd(ProfilerResultSetKey, profiler.Id.ToString(), Score(profiler.Started));
            Database.KeyExpire(ProfilerResultSetKey, CacheDuration);
        }

        public Task SaveAsync(MiniProfiler profiler)
        {
            Save(profiler);
            return Task.CompletedTask;
        }

        public MiniProfiler Load(Guid id)
        {
            string json = Database.StringGet(ProfilerResultKeyPrefix + id.ToString());
            return string.IsNullOrEmpty(json) ? null : MiniProfiler.FromJson(json);
        }

        public Task<MiniProfiler> LoadAsync(Guid id) => Task.FromResult(Load(id));

        public void SetUnviewed(string user, Guid id)
        {
            var key = ProfilerResultUnviewedSetKeyPrefix + user;
            Database.SetAdd(key, id.ToString());
            Database.KeyExpire(key, CacheDuration);
        }

        public Task SetUnviewedAsync(string user, Guid id)
        {
            SetUnviewed(user, id);
            return Task.CompletedTask;
        }

        public void SetViewed(string user, Guid id)
        {
            Database.SetRemove(ProfilerResultUnviewedSetKeyPrefix + user, id.ToString());
        }

        public Task SetViewedAsync(string user, Guid id)
        {
            SetViewed(user, id);
            return Task.CompletedTask;
        }

        public List<Guid> GetUnviewedIds(string user)
        {
            return Database.SetMembers(ProfilerResultUnviewedSetKeyPrefix + user).Select(id => Guid.Parse((string)id)).ToList();
        }

        public Task<List<Guid>> GetUnviewedIdsAsync(string user) => Task.FromResult(GetUnviewedIds(user));
    }
}
