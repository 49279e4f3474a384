using System.Text.Json;
using ValdeRo.Model.NH.Caching;
using ValdeRo.Utility;
using StackExchange.Redis;
using zalledor.Utils;

namespace zalledor.Infrastructure;

/// <summary>
/// The cache client over the Redis connection RedisFactory holds. Values other than strings are
/// stored as JSON. With no Redis configured (or reachable) the cache is unavailable: writes do
/// nothing and reads find nothing. A Redis error is logged and counts as a miss or a failed write.
/// </summary>
public class RedisCacheClient : ICacheClient
{
    private readonly RedisFactory _RedisFactory;

    public RedisCacheClient(RedisFactory redisFactory)
    {
        _RedisFactory = redisFactory;
    }

    public bool IsCacheAvailable => _RedisFactory.IsCacheAvailable;

    public bool Set(string key, string value, TimeSpan? expire = null, CommandFlags flags = CommandFlags.None)
    {
        return Run(db => db.StringSet(key, value, expire, When.Always, flags), CacheErrorType.Set);
    }

    public bool Set<T>(string key, T value, TimeSpan? expire = null, CommandFlags flags = CommandFlags.None)
    {
        return Set(key, JsonSerializer.Serialize(value), expire, flags);
    }

    public string Get(string key)
    {
        return Run(db => (string)db.StringGet(key), CacheErrorType.Get);
    }

    public T Get<T>(string key)
    {
        var json = Get(key);
        return string.IsNullOrEmpty(json) ? default : JsonSerializer.Deserialize<T>(json);
    }

    public List<T> GetSetMembers<T>(string key)
    {
        return Run(db => db.SetMembers(key).Select(member => JsonSerializer.Deserialize<T>((string)member)).ToList(), CacheErrorType.Get) ?? new List<T>();
    }

    public bool AddToSet<T>(string key, T value)
    {
        return Run(db => db.SetAdd(key, JsonSerializer.Serialize(value)), CacheErrorType.Set);
    }

    public bool DeleteFromSet<T>(string key, T value)
    {
        return Run(db => db.SetRemove(key, JsonSerializer.Serialize(value)), CacheErrorType.Set);
    }

    public bool DeleteKey(string key)
    {
        return Run(db => db.KeyDelete(key), CacheErrorType.Set);
    }

    private TResult Run<TResult>(Func<IDatabase, TResult> action, CacheErrorType errorType)
    {
        var db = _RedisFactory.GetDatabase();
        if (db == null)
        {
            return default;
        }

        try
        {
            return action(db);
        }
        catch (Exception ex)
        {
            Log.Error($"Redis cache {errorType} failed", ex);
            return default;
        }
    }
}
