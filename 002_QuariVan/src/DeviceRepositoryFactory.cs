/*
 * Chooses the device repository for a caller by its type name. Callers whose names start with one
 * of a fixed set of prefixes share one in-memory repository, built over DeviceRepositoryV2 and a
 * Redis-backed cache with a 60-minute TTL and V2_ key prefix. All other callers get the repository
 * injected at construction. The shared instance is created and started once, under a lock, on
 * first use.
 */
using System;
using QuariVan.EFCache;
using Microsoft.Extensions.Configuration;
using NLog;

namespace QuariVan
{
    public class DeviceRepositoryFactory : IDeviceRepositoryFactory
    {
        private const string DEVICE_CACHE_KEY_PREFIX = "V2_";
        private static readonly TimeSpan DEVICE_CACHE_TTL = TimeSpan.FromMinutes(60);

        private readonly IConfiguration _config;
        private readonly IDeviceRepository _default;
        private IDeviceRepository _inMemoryRepository;
        private readonly object _cacheLock = new object();

        public DeviceRepositoryFactory(IConfiguration config, IDeviceRepository defaultDeviceRepository)
        {
            _config = config;
            _default = defaultDeviceRepository;
        }

        public IDeviceRepository make(object caller)
        {
            // A null caller yields a null name and so the default repository.
            return make(caller?.GetType().Name);
        }

        internal static bool usesInMemorySnapshot(string caller)
        {
            // Prefix matching is case-sensitive: a caller type named C32Handler takes the shared
            // in-memory path, while one named Handler does not.
            return caller != null &&
                   (caller.StartsWith("ElraTraG0") ||
                    caller.StartsWith("BlackRock") ||
                    caller.StartsWith("FCTTM") ||
                    caller.StartsWith("Nemo") ||
                    caller.StartsWith("G500M") ||
                    caller.StartsWith("C32") ||
                    caller.StartsWith("Jimi") ||
                    caller.StartsWith("G900LS"));
        }

        public IDeviceRepository make(string caller)
        {
            bool usesSnapshot = usesInMemorySnapshot(caller);
            if (usesSnapshot)
            {
                lock (_cacheLock)
                {
                    // Built and started inside the lock so concurrent first calls create only one
                    // instance and none receives it before Start has run.
                    if (_inMemoryRepository == null)
                    {
                        var cache = new RedisCacheV2(_config, DEVICE_CACHE_TTL, DEVICE_CACHE_KEY_PREFIX);
                        var repository = new DevicesInMemoryRepository(new DeviceRepositoryV2(cache, _config), _config);
                        repository.Start();
                        _inMemoryRepository = repository;
                    }
                    return _inMemoryRepository;
                }
            }

            return _default;
        }
    }
}
