using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace QuariVan.EFCache
{
    /// <summary>
    /// Per-process hot-read cache (L1) in front of the shared cache (L2). Holds serialized
    /// JSON in a plain in-memory dictionary so hot paths that would otherwise hit the shared
    /// cache on every message are served locally.
    ///
    /// Entries expire after `L1CacheTtlSeconds` (60s by default) and are also replaced or
    /// evicted locally on every write/remove from this process, so staleness across processes
    /// is bounded by the TTL. Anything that needs an immediately consistent view must read the
    /// inner cache directly.
    /// </summary>
    public class LayeredCache : ICache
    {
        private static readonly JsonSerializerSettings SerializerSettings =
            new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };

        private readonly ICache _inner;
        private readonly bool _enabled;
        private readonly TimeSpan _ttl;
        /// <summary>
        /// Values are held as JSON text, not objects, so every Get returns a freshly deserialized
        /// copy and callers can't change the cached state.
        /// </summary>
        private readonly ConcurrentDictionary<string, Entry> _l1 = new ConcurrentDictionary<string, Entry>();
        private readonly System.Threading.Timer _sweepTimer;

        public LayeredCache(ICache inner, IConfiguration config)
        {
            _inner = inner;
            _enabled = config.GetValue<bool>("L1CacheEnabled", true);
            int seconds = config.GetValue<int>("L1CacheTtlSeconds", 60);
            // A zero or negative TTL would make every entry stale at once, so it falls back to 60
            // seconds.
            _ttl = TimeSpan.FromSeconds(seconds <= 0 ? 60 : seconds);

            if (_enabled)
            {
                // Periodic sweep so a hot read that's never written again can't keep an
                // expired entry alive in the dictionary forever. Lazy expiry on read alone
                // is correct but unbounded-ish if access pattern is one-shot.
                var period = TimeSpan.FromTicks(_ttl.Ticks * 2);
                _sweepTimer = new System.Threading.Timer(_ => sweepExpired(), null, period, period);
            }
        }

        private void sweepExpired()
        {
            try
            {
                var now = DateTime.UtcNow;
                // Enumerating a ConcurrentDictionary while removing from it does not throw;
                // entries added during the sweep may or may not be visited.
                foreach (var kvp in _l1)
                {
                    if (kvp.Value.Expiry <= now)
                    {
                        _l1.TryRemove(kvp.Key, out _);
                    }
                }
            }
            catch
            {
                // Best-effort background janitor; never let a sweep failure leak out.
            }
        }

        private bool tryGetFresh(string key, out string raw)
        {
            raw = null;
            Entry entry;
            // The stored value may be null for a negative entry; this still returns true so a
            // known miss is served without asking L2.
            if (_l1.TryGetValue(key, out entry) && entry.Expiry > DateTime.UtcNow)
            {
                raw = entry.Raw;
                return true;
            }
            return false;
        }

        private void put(string key, string raw)
        {
            // Expiry is set from the time of the write, so re-reading a fresh entry does not
            // extend it.
            _l1[key] = new Entry { Raw = raw, Expiry = DateTime.UtcNow + _ttl };
        }

        public T Get<T>(string key)
        {
            if (!_enabled)
                return _inner.Get<T>(key);

            string raw;
            if (tryGetFresh(key, out raw))
            {
                // Values are rebuilt from JSON, so a type that doesn't round-trip through
                // Newtonsoft.Json can come back different from the L2 copy.
                return raw == null ? default(T) : JsonConvert.DeserializeObject<T>(raw);
            }

            // miss (or expired): read through from L2, then cache the same raw string.
            T val = _inner.Get<T>(key);
            // A null or default from L2 is cached as null too, so repeated lookups of a missing
            // key don't reach L2 until the TTL passes.
            put(key, val == null ? null : JsonConvert.SerializeObject(val, SerializerSettings));
            return val;
        }

        public void Cache<T>(string key, T obj)
        {
            // L2 is written first; if it throws, L1 keeps its old value instead of holding data L2
            // never stored.
            _inner.Cache(key, obj);
            if (_enabled)
                put(key, obj == null ? null : JsonConvert.SerializeObject(obj, SerializerSettings));
        }

        public void Cache(string key, string document)
        {
            _inner.Cache(key, document);
            if (_enabled)
                put(key, document);
        }

        public void CacheTimestamped<T>(string key, T obj)
        {
            _inner.CacheTimestamped(key, obj);
            if (_enabled)
                put(key, obj == null ? null : JsonConvert.SerializeObject(obj, SerializerSettings));
        }

        public void CacheIfNotExist<T>(string key, T obj)
        {
            _inner.CacheIfNotExist(key, obj);
            // the L2 write only happens when the key was absent, so any L1 copy is suspect.
            // Evict rather than overwrite so the next Get re-reads L2 and observes whatever actually won.
            if (_enabled)
                _l1.TryRemove(key, out _);
        }

        public void CacheIfNotExist(string key, string document)
        {
            _inner.CacheIfNotExist(key, document);
            if (_enabled)
                _l1.TryRemove(key, out _);
        }

        /// <summary>
        /// Caches null after the delete so this process stops seeing the old value at once; other
        /// processes may see it until their TTL ends.
        /// </summary>
        public void Delete(string key)
        {
            _inner.Delete(key);
            if (_enabled)
                put(key, null); // negative-cache the miss
        }

        public void UpdateKeyTimestamp(string key)
        {
            // timestamp keys are not held in L1.
            _inner.UpdateKeyTimestamp(key);
        }

        public DateTime GetKeyTimestamp(string key)
        {
            return _inner.GetKeyTimestamp(key);
        }

        /// <summary>
        /// Existence, raw and key-pattern reads always go to L2, so they can disagree with a stale
        /// L1 entry.
        /// </summary>
        public bool HasKey(string key)
        {
            return _inner.HasKey(key);
        }

        public object GetRaw(string key)
        {
            return _inner.GetRaw(key);
        }

        public string GetString(string key)
        {
            return _inner.GetString(key);
        }

        public List<string> GetKeys(string keyPattern)
        {
            return _inner.GetKeys(keyPattern);
        }

        private sealed class Entry
        {
            public string Raw;
            public DateTime Expiry;
        }
    }
}
