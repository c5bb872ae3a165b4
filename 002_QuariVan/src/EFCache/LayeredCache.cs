using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace QuariVan.EFCache;

/// <summary>
/// Layered cache: in-process L1 (ConcurrentDictionary) in front of an L2 cache.
/// </summary>
public class LayeredCache : ICache
{
    /// <summary>
    /// A null Raw marks a key known to be absent. An entry is never changed after creation, only
    /// replaced, so readers always see a matching Raw and Expiry.
    /// </summary>
    private sealed class Entry
    {
        public string Raw;
        public DateTime Expiry;
    }

    /// <summary>
    /// Object cycles are dropped during serialization instead of throwing.
    /// </summary>
    private static readonly JsonSerializerSettings SerializerSettings =
        new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };

    private readonly ICache _inner;
    private readonly bool _enabled;
    private readonly TimeSpan _ttl;

    /// <summary>
    /// L1 is per process and hears nothing of writes made by other processes. A read here can
    /// therefore return a value up to one TTL older than L2.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _l1 = new();
    private System.Threading.Timer _sweepTimer;

    public LayeredCache(ICache inner, IConfiguration config)
    {
        _inner = inner;
        _enabled = config.GetValue<bool>("L1CacheEnabled", true);
        int seconds = config.GetValue<int>("L1CacheTtlSeconds", 60); // default 1 min
        // Zero or negative falls back to 60 s. For example, L1CacheTtlSeconds=0 gives a 60 s TTL.
        _ttl = TimeSpan.FromSeconds(seconds > 0 ? seconds : 60);

        if (_enabled)
        {
            // Sweep every 2 * L1Ttl, so an expired entry stays in memory
            // for at most about 3 * L1Ttl after it was written.
            var period = TimeSpan.FromTicks(_ttl.Ticks * 2);
            _sweepTimer = new System.Threading.Timer(_ => sweepExpired(), null, period, period);
        }
    }

    /// <summary>
    /// Clean up records in memory which are over their TTL
    /// -> Note that put() overwrites an entry and Get() refreshes it, however, if the key is never read
    /// or written again, it will be outdated, and never removed without this sweep.
    /// </summary>
    private void sweepExpired()
    {
        try
        {
            var now = DateTime.UtcNow;
            // ConcurrentDictionary allows removal while enumerating. The walk is not a snapshot,
            // so entries added meanwhile may or may not be seen.
            foreach (var pair in _l1)
            {
                if (pair.Value.Expiry <= now)
                    _l1.TryRemove(pair.Key, out _);
            }
        }
        catch
        {
            // Best-effort only: never let the background sweep throw.
        }
    }

    private bool tryGetFresh(string key, out string raw)
    {
        raw = null;
        if (_l1.TryGetValue(key, out var entry) && entry.Expiry > DateTime.UtcNow)
        {
            raw = entry.Raw;
            return true;
        }
        return false;
    }

    private void put(string key, string raw)
    {
        // With a 60 s TTL, a put at t=0 is served from memory until t=60 s. At exactly t=60 s it
        // counts as stale.
        _l1[key] = new Entry { Raw = raw, Expiry = DateTime.UtcNow + _ttl };
    }

    // ---- Reads: serve an L1-fresh entry straight from memory (0 I/O); otherwise
    // go to L2 and refresh L1, so the entry is also in memory afterwards.
    public T Get<T>(string key)
    {
        if (!_enabled) return _inner.Get<T>(key);

        if (tryGetFresh(key, out var raw))
            return raw is null ? default : JsonConvert.DeserializeObject<T>(raw);

        T result = _inner.Get<T>(key);
        // L1 hits go through Newtonsoft JSON with the settings above. T must round-trip through it
        // to read the same as an L2 read.
        put(key, result is null ? null : JsonConvert.SerializeObject(result, SerializerSettings));
        return result;
    }

    // ---- Writes: always L2, then write-through into L1 so this process's next
    // read is served from memory even with a short TTL.
    public void Cache<T>(string key, T obj)
    {
        // L2 is written first. If it throws, L1 keeps its previous entry.
        _inner.Cache(key, obj);
        if (_enabled) put(key, obj is null ? null : JsonConvert.SerializeObject(obj, SerializerSettings));
    }

    public void Cache(string key, string document)
    {
        _inner.Cache(key, document);
        // The string is stored as-is. An L1 hit for this key deserializes it as JSON of the
        // requested T.
        if (_enabled) put(key, document);
    }

    public void CacheTimestamped<T>(string key, T obj)
    {
        _inner.CacheTimestamped(key, obj);
        if (_enabled) put(key, obj is null ? null : JsonConvert.SerializeObject(obj, SerializerSettings));
    }

    // ---- Write-if-absent: the winning key's value is unknown here, so just drop
    // any L1 copy (lazy refresh from L2 on next read) rather than cache a guess.
    public void CacheIfNotExist<T>(string key, T obj)
    {
        _inner.CacheIfNotExist(key, obj);
        if (_enabled) _l1.TryRemove(key, out _);
    }

    public void CacheIfNotExist(string key, string document)
    {
        _inner.CacheIfNotExist(key, document);
        if (_enabled) _l1.TryRemove(key, out _);
    }

    // ---- Delete: cache the known-deleted state in L1 (refresh its TTL).
    public void Delete(string key)
    {
        _inner.Delete(key);
        // Until the TTL runs out, Get returns default(T) for this key without an L2 read.
        if (_enabled) put(key, null);
    }

    // ---- Timestamp/key ops are cheap & used for the staleness check -- straight
    // to L2, untouched by L1.
    public void UpdateKeyTimestamp(string key) => _inner.UpdateKeyTimestamp(key);
    public DateTime GetKeyTimestamp(string key) => _inner.GetKeyTimestamp(key);
    public bool HasKey(string key) => _inner.HasKey(key);
    public object GetRaw(string key) => _inner.GetRaw(key);
    public string GetString(string key) => _inner.GetString(key);
    public List<string> GetKeys(string keyPattern) => _inner.GetKeys(keyPattern);
}
