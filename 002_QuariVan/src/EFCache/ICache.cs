/*
 * Defines a key-value cache that stores either typed objects or raw string documents. Entries can
 * carry per-key timestamps, and the cache can also add a value only when its key is absent, check
 * whether a key exists, delete a key, and list keys that match a pattern.
 */
namespace QuariVan.EFCache
{
    public interface ICache
    {
        void Cache<T>(string key, T obj);
        void CacheTimestamped<T>(string key, T obj);
        void UpdateKeyTimestamp(string key);
        DateTime GetKeyTimestamp(string key);
        void Cache(string key, string document);
        void CacheIfNotExist<T>(string key, T obj);
        void CacheIfNotExist(string key, string document);
        bool HasKey(string key);
        void Delete(string key);
        object GetRaw(string key);
        string GetString(string key);
        T Get<T>(string key);
        List<string> GetKeys(string keyPattern);
    }
}
