/*
 * Implements ICache in process memory with one dictionary that holds both values and their
 * timestamps, the latter under keys prefixed TIMESTAMP_. Values are stored as given, not
 * serialized, and Get converts them back with Convert.ChangeType.
 */
using System;
using System.Collections.Generic;

namespace QuariVan.EFCache
{
    public class MemoryDictionaryCache : ICache
    {
        Dictionary<String, object> _dict;
        public const string TIMESTAMP_PREFIX = "TIMESTAMP_";

        public MemoryDictionaryCache() {
            _dict = new Dictionary<string, object>();
        }

        public void Cache<T>(string key, T obj)
        {
            _dict[key] = obj;
        }

        /// <summary>
        /// Stores the value, then records DateTime.Now under TIMESTAMP_ plus the key; a repeat call
        /// overwrites both.
        /// </summary>
        public void CacheTimestamped<T>(string key, T obj)
        {
            _dict.TryAdd(key, obj);
            Cache(key, obj);
            UpdateKeyTimestamp(key);   
        }

        public void UpdateKeyTimestamp(string key) {
            Cache(TIMESTAMP_PREFIX + key, DateTime.Now);
        }

        public DateTime GetKeyTimestamp(string key) {
            return Get<DateTime>(TIMESTAMP_PREFIX + key);
        }

        public void Cache(string key, string document)
        {
            _dict[key] = document;
        }

        public void CacheIfNotExist<T>(string key, T obj)
        {
            if (!_dict.ContainsKey(key))
                Cache(key, obj);
        }

        public void CacheIfNotExist(string key, string document)
        {
            if (!_dict.ContainsKey(key))
                Cache(key, document);
        }

        public bool HasKey(string key)
        {
            return _dict.ContainsKey(key);
        }

        public void Delete(string key)
        {
            _dict.Remove(key);
        }

        public object GetRaw(string key)
        {
            return Get<string>(key);
        }

        public string GetString(string key)
        {
            return Get<string>(key);
        }

        /// <summary>
        /// A missing key or a failed cast yields default(T): converting null to a value type such
        /// as DateTime throws InvalidCastException, which is caught, so GetKeyTimestamp on an
        /// unstamped key returns DateTime.MinValue. Other conversion errors, such as
        /// FormatException, are not caught.
        /// </summary>
        public T Get<T>(string key)
        {
            object res = null;
            if (_dict.ContainsKey(key))
            {
                res = _dict[key];
            }
            try
            {
                return (T)Convert.ChangeType(res, typeof(T));
            }
            catch (InvalidCastException)
            {
                return default(T);
            }
        }

        /// <summary>
        /// keyPattern is not applied; every key comes back, timestamp entries included.
        /// </summary>
        List<string> ICache.GetKeys(string keyPattern)
        {
            return new List<string>(_dict.Keys);
        }
    }
}
