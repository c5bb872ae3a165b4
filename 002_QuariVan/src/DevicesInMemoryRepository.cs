/*
 * Serves device lookups from a process-wide dictionary keyed by IMEI, falling back to an inner
 * repository. Start fills the dictionary and arms a timer. Each reload builds a new dictionary and
 * swaps the volatile reference, while lookup misses write into whichever dictionary is current.
 * Writes and lookups by numeric id pass straight through to the inner repository.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using NLog;
using QuariVan.EF;

namespace QuariVan
{
    /// <summary>
    /// In-memory cache of devices that never expires. All devices are bulk-loaded at startup and
    /// refreshed periodically by replacing the whole dictionary atomically; readers are lock-free.
    /// Misses (unknown imei, first contact, etc.) are delegated to the wrapped repository and cached.
    /// Not TTL-based: removing a device in the DB will not be reflected until the next reload or restart.
    /// </summary>
    public class DevicesInMemoryRepository : IDeviceRepository
    {
        private const string CONFIG_RELOAD_MINUTES = "DeviceCacheReloadMinutes";
        private const int DEFAULT_RELOAD_MINUTES = 30;

        private static readonly NLog.ILogger _logger = LogManager.GetCurrentClassLogger();

        private readonly IDeviceRepository _inner;
        private readonly TimeSpan _reloadInterval;

        private volatile ConcurrentDictionary<string, Device> _devices = new ConcurrentDictionary<string, Device>();
        private Timer _reloadTimer;

        public DevicesInMemoryRepository
            (
                IDeviceRepository inner,
                IConfiguration config
            )
        {
            _inner = inner;
            var minutes = config.GetValue<int>(CONFIG_RELOAD_MINUTES, DEFAULT_RELOAD_MINUTES);
            // Non-positive or missing values fall back to 30 minutes; for example, a setting of 0
            // gives a 30-minute interval.
            _reloadInterval = TimeSpan.FromMinutes(minutes <= 0 ? DEFAULT_RELOAD_MINUTES : minutes);
        }

        /// <summary>Load all devices now and schedule the periodic background reload.</summary>
        public void Start()
        {
            // The first load runs on the caller's thread and is not wrapped, so a database failure
            // here propagates out of Start. Until Start runs the dictionary is empty and every
            // lookup goes to the inner repository.
            reload();

            // The first tick comes one interval after Start. Ticks go through safeReload so a
            // failed reload is logged instead of escaping on the timer thread.
            _reloadTimer = new Timer(_ => safeReload(), null, _reloadInterval, _reloadInterval);
        }

        private void safeReload()
        {
            // On failure the previous dictionary stays in place and the next tick tries again.
            try
            {
                reload();
            }
            catch (Exception e)
            {
                _logger.Error("DevicesInMemoryRepository reload failed: " + e);
            }
        }

        private void reload()
        {
            var sw = Stopwatch.StartNew();

            // Built aside and published by one reference assignment below, so readers see either
            // the old set or the new one, never a half-filled one. Entries that cache() adds to
            // the old dictionary after the query ran are dropped at the swap and fetched again on
            // their next miss.
            var fresh = new ConcurrentDictionary<string, Device>();

            using (CoreContext ctx = new CoreContext())
            {
                // Project only the columns this repository serves; AsNoTracking avoids
                // change-tracking overhead during a full reload.
                var rows = ctx.Devices
                                .Where(d => d.Enabled == null || d.Enabled.Value)
                                .Select(d => new { d.ID, d.IMEI, d.protocol, d.TimeZone, d.DeviceType })
                                .AsNoTracking()
                                .ToList();

                foreach (var d in rows)
                {
                    // Rows without an IMEI cannot be keyed and are skipped; if two rows share an
                    // IMEI, the later one wins.
                    if (!string.IsNullOrEmpty(d.IMEI))
                    {
                        // Cached devices carry only the projected columns; all other properties
                        // keep their defaults.
                        fresh[d.IMEI] = new Device
                        {
                            ID = d.ID,
                            IMEI = d.IMEI,
                            protocol = d.protocol,
                            TimeZone = d.TimeZone,
                            DeviceType = d.DeviceType,
                            IsNew = false
                        };
                    }
                }
            }

            _devices = fresh;

            sw.Stop();

            _logger.Info($"DevicesInMemoryRepository loaded {_devices.Count} devices in {sw.ElapsedMilliseconds} ms");
        }

        private void cache(string key, Device device)
        {
            // Null devices and empty keys are ignored, so a miss that returns nothing is not
            // remembered.
            if (device != null && !string.IsNullOrEmpty(key))
            {
                _devices[key] = device;
            }
        }

        public Device getOrAddDeviceIfAutoAdd
            (
                string deviceId,
                EDeviceType deviceType
            )
        {
            // The formatted IMEI is the lookup key. The result is also stored under its own stored
            // IMEI, because the two strings may differ.
            var key = Helper.getFormattedImei(deviceId, deviceType);

            if (_devices.TryGetValue(key, out var d))
            {
                return d;
            }

            d = _inner.getOrAddDeviceIfAutoAdd(deviceId, deviceType);

            if (d != null)
            {
                cache(key, d);
                cache(d.IMEI, d);
            }

            return d;
        }

        public Device getOrAddDevice
            (
                string deviceId,
                EDeviceType deviceType
            )
        {
            var key = Helper.getFormattedImei(deviceId, deviceType);

            if (_devices.TryGetValue(key, out var d))
            {
                return d;
            }

            d = _inner.getOrAddDevice(deviceId, deviceType);

            if (d != null)
            {
                cache(key, d);
                cache(d.IMEI, d);
            }

            return d;
        }

        public Device getByImei(string imei)
        {
            // Exact match only, whereas the inner lookup matches by suffix. A short imei therefore
            // misses here, is resolved by the inner repository, and is then cached under both
            // strings.
            if (_devices.TryGetValue(imei, out var d))
            {
                return d;
            }

            d = _inner.getByImei(imei);

            if (d != null)
            {
                cache(imei, d);
                cache(d.IMEI, d);
            }

            return d;
        }

        public Device addDevice
            (
                string deviceId,
                EDeviceType deviceType
            )
        {
            // The new device is cached under its stored IMEI only.
            var d = _inner.addDevice(deviceId, deviceType);

            if (d != null)
            {
                cache(d.IMEI, d);
            }

            return d;
        }

        /// <summary>
        /// Reads and updates by numeric id go straight to the inner repository, and these updates
        /// do not refresh cached entries before the next reload.
        /// </summary>
        public Device get(int deviceId)
        {
            return _inner.get(deviceId);
        }

        public Device setDeviceProtocol
            (
                int deviceId,
                string protocol
            )
        {
            return _inner.setDeviceProtocol(deviceId, protocol);
        }

        public Device updateDeviceVehicleData
            (
                int deviceId,
                string vin,
                string supportedMask,
                string brandModel,
                NLog.ILogger logger
            )
        {
            return _inner.updateDeviceVehicleData(deviceId, vin, supportedMask, brandModel, logger);
        }
    }
}
