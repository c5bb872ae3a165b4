/*
 * Stores cached values as rows of the "cache" table, one per key, with the same class serving as
 * both the EF entity and the ICache implementation. Each operation opens a fresh CacheCoreContext,
 * finds the row by key, then saves or reads it before disposing the context. Typed values are
 * serialized to JSON with Newtonsoft.Json, ignoring reference loops, and deserialized on read. Key
 * timestamps are kept as separate rows whose key starts with TIMESTAMP_PREFIX.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace QuariVan.EFCache
{
    [Table("cache")]
    public class LocalCache : ICache
    {
        /// <summary>
        /// For key "dev1" the timestamp row is "TIMESTAMP_dev1", which holds the JSON form of a
        /// DateTime.
        /// </summary>
        public const string TIMESTAMP_PREFIX = "TIMESTAMP_";

        [Key]
        public int id { get; set; }
        public DateTime? created_at { get; set; }
        public DateTime? updated_at { get; set; }
        public string key { get; set; }
        public string document { get; set; }

        string _filename = "cache.db";

        public LocalCache() : base()
        {

        }

        public LocalCache(string filename) : base()
        {
            _filename = filename;
        }


        public void Cache<T>(string key, T obj)
        {
            var jsonSettings = new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };
            var document = JsonConvert.SerializeObject(obj, jsonSettings);
            Cache(key, document);
        }

        public void CacheTimestamped<T>(string key, T obj)
        {
            // The value and the timestamp are saved through two separate contexts, so a failure
            // between them leaves a value with an old timestamp or none.
            this.Cache(key, obj);
            this.UpdateKeyTimestamp(key);
        }

        public void UpdateKeyTimestamp(string key)
        {
            this.Cache(TIMESTAMP_PREFIX + key, DateTime.Now);
        }

        public DateTime GetKeyTimestamp(string key)
        {
            // A key that was never stamped returns default(DateTime), which is DateTime.MinValue.
            return this.Get<DateTime>(TIMESTAMP_PREFIX + key);
        }

        public void Cache(string key, string document)
        {
            using (var cache = new CacheCoreContext(_filename))
            {
                // This is a read-then-write upsert. If two callers insert the same new key at
                // once, both see null, and the second SaveChanges fails on the unique key index.
                var c = cache.LocalCache.Where(c => c.key == key).FirstOrDefault();

                if (c == null)
                {
                    LocalCache l = new LocalCache()
                    {
                        created_at = DateTime.Now,
                        updated_at = DateTime.Now,
                        key = key,
                        document = document
                    };

                    cache.LocalCache.Add(l);
                    cache.SaveChanges();
                }
                else
                {
                    c.updated_at = DateTime.Now;
                    c.document = document;
                    cache.SaveChanges();
                }
            }
        }

        public void CacheIfNotExist<T>(string key, T obj)
        {
            var jsonSettings = new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };
            var document = JsonConvert.SerializeObject(obj, jsonSettings);
            this.CacheIfNotExist(key, document);
        }

        public void CacheIfNotExist(string key, string document)
        {
            using (var cache = new CacheCoreContext(_filename))
            {
                var c = cache.LocalCache.Where(c => c.key == key).FirstOrDefault();
                // An existing row is left untouched, so the first document stored for a key wins.
                if (c == null)
                {
                    LocalCache l = new LocalCache()
                    {
                        created_at = DateTime.Now,
                        updated_at = DateTime.Now,
                        key = key,
                        document = document
                    };

                    cache.LocalCache.Add(l);
                    cache.SaveChanges();
                }
            }
        }

        public bool HasKey(string key)
        {
            using (var cache = new CacheCoreContext(_filename))
            {
                var c = cache.LocalCache.Where(c => c.key == key).FirstOrDefault();
                return c != null;
            }
        }

        public void Delete(string key)
        {
            using (var cache = new CacheCoreContext(_filename))
            {
                var c = cache.LocalCache.Where(c => c.key == key).FirstOrDefault();
                if (c != null)
                {
                    cache.Remove(c);
                    // Errors while saving the removal are swallowed, so Delete returns normally
                    // even if the row remains.
                    try
                    {
                        cache.SaveChanges();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        public object GetRaw(string key)
        {
            LocalCache ret = null;
            using (var cache = new CacheCoreContext(_filename))
            {
                // The row is returned after its context is disposed, so changes made to it are not
                // saved. A missing key gives null.
                ret = cache.LocalCache.Where(c => c.key == key).FirstOrDefault();
            }
            return ret;
        }

        public string GetString(string key)
        {
            var c = (LocalCache)this.GetRaw(key);
            if (c != null)
            {
                return c.document;
            }
            return null;
        }

        public T Get<T>(string key)
        {
            var c = (LocalCache)this.GetRaw(key);
            if (c != null)
            {
                // Typed reads mirror Cache<T>: the stored document is parsed as T. A missing key
                // returns default(T), for example 0 for int.
                return JsonConvert.DeserializeObject<T>(c.document);
            }
            return default(T);
        }

        /// <summary>
        /// keyPattern is not used: this always returns keys starting with "start_location_".
        /// </summary>
        public List<string> GetKeys(string keyPattern)
        {
            List<string> ret = new List<string>();
            using (var cache = new CacheCoreContext(_filename))
            {
                // The pattern is a SQL LIKE prefix match, so keys such as "start_location_42" come
                // back in whatever order the database yields.
                ret = cache.LocalCache.Where(c => Microsoft.EntityFrameworkCore.EF.Functions.Like(c.key, "start_location_%")).Select(c => c.key).ToList();
            }
            return ret;
        }
    }
}
