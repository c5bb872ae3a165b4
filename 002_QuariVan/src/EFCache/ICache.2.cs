/*
 * Declares a keyed store that takes typed objects or raw string documents, offers
 * write-only-if-absent variants and per-key timestamps, and returns values as raw objects, strings
 * or typed instances, with key listing by pattern.
 */
using System;
using System.Collections.Generic;

namespace QuariVan.EFCache {
    public interface ICache {
        void Cache<T>(String key, T obj);
        void CacheTimestamped<T>(String key, T obj);
        void UpdateKeyTimestamp(String key);
        DateTime GetKeyTimestamp(String key);
        void Cache(String key, String document);
        void CacheIfNotExist<T>(String key, T obj);
        void CacheIfNotExist(String key, String document);
        bool HasKey(String key);
        void Delete(String key);

        Object GetRaw(String key);
        String GetString(String key);
        T Get<T>(String key);

        List<String> GetKeys(String keyPattern);
    }
}
