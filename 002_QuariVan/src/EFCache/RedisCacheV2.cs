/*
 * Implements ICache over Redis with every key written under a configurable prefix and given a
 * fixed time-to-live, so freshness comes from Redis expiry rather than stored timestamps. Typed
 * values go through JSON with reference loops ignored; string overloads store text unchanged. Each
 * member maps the caller's key through K, and GetKeys strips the prefix again so listed keys can
 * be passed straight back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using StackExchange.Redis;

namespace QuariVan.EFCache
{
    /// <summary>
    /// Redis cache whose keys carry a TTL, set on every Cache call and refreshed
    /// by UpdateKeyTimestamp. Reads via Get return default(T) once the key has expired.
    /// </summary>
    public class RedisCacheV2 : ICache
    {
        private readonly ConnectionMultiplexer _redis;
        private readonly TimeSpan _ttl;
        private readonly string _keyPrefix;

        public RedisCacheV2(IConfiguration config, TimeSpan ttl, string keyPrefix = "TTL_")
        {
            var host = config["RedisHost"];
            var port = config["RedisPort"];
            var hostport = $"{host}:{port}";
            _redis = ConnectionMultiplexer.Connect(hostport);
            _ttl = ttl;
            // A null prefix becomes empty, so keys are then stored under the caller's names
            // unchanged.
            _keyPrefix = keyPrefix ?? string.Empty;
        }

        /// <summary>
        /// With the default prefix, key "dev:1" is stored as "TTL_dev:1".
        /// </summary>
        private string K(string key) => _keyPrefix + key;

        public void Cache<T>(string key, T obj)
        {
            var doc = JsonConvert.SerializeObject(obj, SerializerSettings);
            Cache(key, doc);
        }

        public void Cache(string key, string document)
        {
            _redis.GetDatabase().StringSet(K(key), document, expiry: _ttl);
        }

        public void CacheIfNotExist<T>(string key, T obj)
        {
            var doc = JsonConvert.SerializeObject(obj, SerializerSettings);
            CacheIfNotExist(key, doc);
        }

        public void CacheIfNotExist(string key, string document)
        {
            // The NotExists condition makes the existence check and the write one Redis command;
            // the TTL is set only when the write happens.
            _redis.GetDatabase().StringSet(K(key), document, expiry: _ttl, when: When.NotExists);
        }

        public void CacheTimestamped<T>(string key, T obj)
        {
            Cache(key, obj);
            // Already carries a TTL from the parent Cache call.
        }

        public void UpdateKeyTimestamp(string key)
        {
            // Restarts the full TTL on an existing key; for a missing key nothing is created.
            _redis.GetDatabase().KeyExpire(K(key), _ttl);
        }

        public DateTime GetKeyTimestamp(string key)
        {
            // Always throws, so any caller relying on stored timestamps cannot use this
            // implementation.
            throw new NotSupportedException("RedisCacheV2 does not track timestamps; freshness is enforced by key TTL. Use Get instead.");
        }

        public T Get<T>(string key)
        {
            var val = _redis.GetDatabase().StringGet(K(key));
            if (!val.IsNull)
                return JsonConvert.DeserializeObject<T>(val);
            return default(T);
        }

        public object GetRaw(string key)
        {
            // Returns the RedisValue boxed as object; its IsNull is true when the key is missing
            // or expired.
            return _redis.GetDatabase().StringGet(K(key));
        }

        public string GetString(string key)
        {
            return _redis.GetDatabase().StringGet(K(key)).ToString();
        }

        public bool HasKey(string key)
        {
            return _redis.GetDatabase().KeyExists(K(key));
        }

        public void Delete(string key)
        {
            _redis.GetDatabase().KeyDelete(K(key));
        }

        public List<string> GetKeys(string keyPattern)
        {
            var result = new List<string>();
            var endpoints = _redis.GetEndPoints();
            foreach (var endpoint in endpoints)
            {
                var server = _redis.GetServer(endpoint);
                // The pattern gets the prefix and each found key loses it: GetKeys("dev:*") scans
                // "TTL_dev:*" and returns "dev:1". Keys are read in pages of 250 per endpoint.
                foreach (var key in server.Keys(database: -1, pattern: K(keyPattern), pageSize: 250))
                {
                    var s = key.ToString();
                    if (!string.IsNullOrEmpty(_keyPrefix) && s.StartsWith(_keyPrefix))
                        s = s.Substring(_keyPrefix.Length);
                    result.Add(s);
                }
            }
            return result;
        }

        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };
    }
}
