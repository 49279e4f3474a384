/*
 * Declares the cache client contract used with StackExchange.Redis: plain and typed get and set,
 * reading and updating set members, deleting keys, and an enum naming the kinds of cache failure.
 */
using System.Collections.Generic;
using StackExchange.Redis;

namespace ValdeRo.Model.NH.Caching
{
    public interface ICacheClient
    {
        bool IsCacheAvailable { get; }
        /// <summary>
        /// Expiry and CommandFlags are optional, so callers may pass only a key and a value; flags
        /// default to CommandFlags.None.
        /// </summary>
        bool Set(
            string key,
            string value,
            System.TimeSpan? expire = null,
            CommandFlags flags = CommandFlags.None);

        bool Set<T>(
            string key,
            T value,
            System.TimeSpan? expire = null,
            CommandFlags flags = CommandFlags.None);

        string Get(string key);

        T Get<T>(string key);

        List<T> GetSetMembers<T>(string key);

        bool AddToSet<T>(string key, T value);

        bool DeleteFromSet<T>(string key, T value);

        bool DeleteKey(string key);
    }

    public enum CacheErrorType
    {
        Get,
        Set,
        Connect,
        Reconnect,
        Abort,
        ServerOrNetworkError,
        ConnectionFailed
    }

}
