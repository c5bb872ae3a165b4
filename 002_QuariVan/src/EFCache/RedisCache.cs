/*
 * Implements ICache over one Redis connection opened from the RedisHost and RedisPort settings.
 * Typed values are stored as JSON and read back by deserializing, string overloads store text
 * unchanged, and a key's timestamp lives in a separate key prefixed TIMESTAMP_. Every member is an
 * explicit interface implementation, reachable only through an ICache reference, so the class
 * calls its own members through that cast.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using StackExchange.Redis;
using System.Linq;

namespace QuariVan.EFCache
{
    public class RedisCache : ICache
    {
        public IConfiguration _config;
        ConnectionMultiplexer _redis;
        public const String TIMESTAMP_PREFIX = "TIMESTAMP_";

        public RedisCache(IConfiguration config)
        {
            _config = config;
            var host = config["RedisHost"];
            var port = config["RedisPort"];

            var hostport = $"{host}:{port}";

            _redis = ConnectionMultiplexer.Connect(hostport);
        }
        /// <summary>
        /// Ignoring reference loops drops any property that points back to an object already being
        /// written, instead of throwing.
        /// </summary>
        void ICache.Cache<T>(string key, T obj)
        {
            var jsonSetting = new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            }; // this was necessary due to an issue in serializing 

            var valueDoc = JsonConvert.SerializeObject(obj, jsonSetting);
            ((ICache)this).Cache(key, valueDoc);

        }

        void ICache.Cache(string key, string document)
        {
            _redis.GetDatabase().StringSet(key, document);
        }

        void ICache.CacheIfNotExist<T>(string key, T obj)
        {
            var jsonSetting = new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            }; // this was necessary due to an issue in serializing 

            var valueDoc = JsonConvert.SerializeObject(obj, jsonSetting);
            ((ICache)this).CacheIfNotExist(key, valueDoc);
            
        }

        /// <summary>
        /// Writes only when the key is absent or holds an empty string, checked with a separate
        /// read before the write.
        /// </summary>
        void ICache.CacheIfNotExist(string key, string document)
        {
            var rdb = _redis.GetDatabase();
            if (rdb.StringGet(key).IsNullOrEmpty)
            {
                rdb.StringSet(key, document);
            }
        }

        void ICache.CacheTimestamped<T>(string key, T obj)
        {
            ((ICache)this).Cache(key, obj);
            ((ICache)this).UpdateKeyTimestamp(key);
        }

        void ICache.Delete(string key)
        {
            _redis.GetDatabase().KeyDelete(key);
        }

        T ICache.Get<T>(string key)
        {
            // A missing key gives default(T), so an unstamped key's timestamp reads as
            // DateTime.MinValue; stored text that is not valid JSON for T makes deserializing
            // throw.
            RedisValue val = _redis.GetDatabase().StringGet(key);
            if (!val.IsNull) {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(val);
            }
            return default(T);
        }

        DateTime ICache.GetKeyTimestamp(string key)
        {
            return ((ICache)this).Get<DateTime>(TIMESTAMP_PREFIX + key);
        }

        object ICache.GetRaw(string key)
        {
            return _redis.GetDatabase().StringGet(key);
        }

        string ICache.GetString(string key)
        {
            // Returns the stored text as is, so a value saved through Cache<T> comes back as its
            // JSON text.
            return _redis.GetDatabase().StringGet(key).ToString();
        }

        bool ICache.HasKey(string key)
        {
            return _redis.GetDatabase().KeyExists(key);
        }

        void ICache.UpdateKeyTimestamp(string key)
        {
            ((ICache)this).Cache(TIMESTAMP_PREFIX + key, DateTime.Now);
        }

        List<string> ICache.GetKeys(string keyPattern)
        {
            List<string> result = new List<string>();
            var endpoints = _redis.GetEndPoints();
            foreach (var endpoint in endpoints)
            {
                var server = _redis.GetServer(endpoint);
                // Lists the default database's keys in pages of 250 for each endpoint; a key
                // present on more than one endpoint is listed once per endpoint.
                foreach (var key in server.Keys(database: -1, pattern: keyPattern, pageSize: 250).ToList())
                {
                    result.Add(key.ToString());
                }
            }
            return result;
        }
    }
}
