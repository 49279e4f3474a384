/*
 * Keeps a single Redis connection multiplexer opened from the configured connection string and
 * hands out its database. When no connection string is configured, or connecting fails, the
 * multiplexer stays null and GetDatabase returns null. Failures in the constructor and in
 * GetDatabase are logged and reported as cache errors without throwing, so callers must check for
 * null. ReconnectAsync replaces the connection with a fresh one.
 */
using ValdeRo.Config;
using ValdeRo.Model.NH.Caching;
using ValdeRo.Utility;
using StackExchange.Redis;

namespace zalledor.Utils
{
    public class RedisFactory
    {
        private ConnectionMultiplexer Cache { get; set; }
        /// <summary>
        /// True only when a multiplexer exists; this says nothing about whether the server is
        /// reachable right now.
        /// </summary>
        public bool IsCacheAvailable { get => Cache != null; }
        public RedisFactory()
        {
            try
            {

                if (!string.IsNullOrEmpty(AxConfig.Current.RedisConnectionString))
                {
                    // The flag is set on the static ConnectionMultiplexer before the first
                    // connect, so it applies process-wide rather than to this instance alone.
                    ConnectionMultiplexer.SetFeatureFlag("preventthreadtheft", true);
                    Cache = ConnectionMultiplexer.Connect(AxConfig.Current.RedisConnectionString);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Unable connect to redis: ", ex);
                RedisExtensions.ReportCacheErrorToCloudwatch(CacheErrorType.ServerOrNetworkError);
            }
        }
        public IDatabase GetDatabase()
        {
            IDatabase redis = null;
            try
            {
                if (IsCacheAvailable)
                {
                    redis = Cache.GetDatabase();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Unable to get redis database: ", ex);
                RedisExtensions.ReportCacheErrorToCloudwatch(CacheErrorType.ServerOrNetworkError);
            }
            return redis;
        }

        /// <summary>
        /// Unlike the constructor, this method rethrows after logging. If connecting fails, Cache
        /// is left null.
        /// </summary>
        public async Task ReconnectAsync()
        {
            try
            {
                if (Cache != null)
                {
                    Cache.Dispose();
                    Cache = null;
                }
                if(!string.IsNullOrEmpty(AxConfig.Current.RedisConnectionString))
                {
                    Cache = await ConnectionMultiplexer.ConnectAsync(AxConfig.Current.RedisConnectionString);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Unable to reconnect to redis database: ", ex);
                RedisExtensions.ReportCacheErrorToCloudwatch(CacheErrorType.ConnectionFailed);
                throw;
            }
        }
    }
}
