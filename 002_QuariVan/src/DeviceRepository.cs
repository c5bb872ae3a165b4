/*
 * Resolves device records by ID, with a timestamped cache in front of the database, and can
 * register unknown devices depending on configuration. Each cached lookup builds the key
 * DEVICE_{id} from the raw ID and trusts a cached entry only while its timestamp is recent.
 * Otherwise it asks the database and re-stamps the entry. getOrAddDevice and
 * getOrAddDeviceIfAutoAdd format the ID with Helper.getFormattedImei before going to DbHelper,
 * while getByImei matches on the IMEI suffix with a shorter freshness window over the same keys.
 * get and addDevice go straight to CoreContext without the cache. The IsNew flag on a returned
 * device tells the caller whether this call registered it.
 */
using System;
using System.Linq;
using QuariVan.EF;
using QuariVan.EFCache;
using Microsoft.Extensions.Configuration;
using NLog;

namespace QuariVan
{
    public class DeviceRepository : IDeviceRepository
    {
        const string DEVICE_KEY = "DEVICE_{0}";

        ICache _cache;

        /// <summary>
        /// Read once from AutoAddDevices; when the setting is absent it defaults to true, so
        /// unknown devices are registered.
        /// </summary>
        readonly bool _autoAddDevices;

        public DeviceRepository(ICache cache, IConfiguration config)
        {
            _cache = cache;
            _autoAddDevices = config.GetValue<bool>("AutoAddDevices", true);
        }

        public Device getOrAddDevice(string deviceId, EDeviceType deviceType)
        {
            string key = string.Format(DEVICE_KEY, deviceId);
            Device device = _cache.Get<Device>(key);
            if (device != null)
            {
                var ts = _cache.GetKeyTimestamp(key);
                // Entries stamped within the last 60 minutes of local time are returned as is: an
                // entry stamped at 10:00 is served until 11:00, after which the database is
                // queried and the entry stamped again.
                if (ts > DateTime.Now.AddMinutes(-60))
                {
                    return device;
                }
            }
            // The cache key keeps the raw ID; only the database lookup uses the ID formatted for
            // this device type.
            string mobile_registered = Helper.getFormattedImei(deviceId, deviceType);
            device = DbHelper.getOrAddDevice(mobile_registered, deviceType);

            _cache.CacheTimestamped(key, device);

            return device;
        }

        public Device getOrAddDeviceIfAutoAdd(string deviceId, EDeviceType deviceType)
        {
            string key = string.Format(DEVICE_KEY, deviceId);
            Device device = _cache.Get<Device>(key);
            if (device != null)
            {
                var ts = _cache.GetKeyTimestamp(key);
                if (ts > DateTime.Now.AddMinutes(-60))
                {
                    return device;
                }
            }

            string ID_registered = Helper.getFormattedImei(deviceId, deviceType);
            // With auto-add off, an unknown device yields null and nothing is cached, so the next
            // call asks the database again.
            if (_autoAddDevices)
            {
                device = DbHelper.getOrAddDevice(ID_registered, deviceType);
            }
            else
            {
                device = DbHelper.getDevice(ID_registered);
                if(device != null)
                {
                    // A device found by plain lookup was not registered by this call.
                    device.IsNew = false;
                }
            }

            if(device != null)
            {
                // The cached copy is read back as a found device, not a first registration.
                bool isNew = device.IsNew;
                device.IsNew = false;
                _cache.CacheTimestamped(key, device);
                // The caller still sees whether this call created the device.
                device.IsNew = isNew;
            }

            return device;
        }

        /// <summary>
        /// Inserts a device with fixed placeholder values, using the given ID as both name and
        /// IMEI, marks it new and adds it to the administrators group; the cache is not filled, so
        /// a later cached lookup reads it from the database.
        /// </summary>
        public Device addDevice(string deviceId, EDeviceType deviceType)
        {
            Device device;
            using (var context = new CoreContext())
            {
                device = new Device();
                device.Name = deviceId;
                device.Mobile_No = "Unknown";
                device.DeviceType = (int)deviceType;
                device.IMEI = deviceId;
                device.Password = "123456";
                device.Enabled = true;
                device.Flag = true;
                device.DateTimeCreated = DateTime.Now;
                device.DateTimeLastModified = DateTime.Now;

                context.Devices.Add(device);
                context.SaveChanges();

                device.IsNew = true;

                // Grouping runs only after SaveChanges returns; if the insert throws, no group
                // entry is attempted.
                DbHelper.addToAdministratorsGroup(device);
            }

            return device;
        }

        public Device getByImei(string imei)
        {
            string key = string.Format(DEVICE_KEY, imei);
            Device device = _cache.Get<Device>(key);
            if (device != null)
            {
                var ts = _cache.GetKeyTimestamp(key);
                // A 15-minute window, shorter than the 60 minutes used by the other lookups,
                // although all of them read and write the same DEVICE_ keys and stamps.
                if (ts > DateTime.Now.AddMinutes(-15))
                {
                    return device;
                }
            }
            using (var context = new CoreContext())
            {
                // Matches any device whose IMEI ends with the given value and whose Enabled is
                // true or unset, so 12345 also matches an IMEI such as 990012345; if several
                // match, the first row returned wins.
                device = context.Devices.Where(d => d.IMEI.EndsWith(imei) && (d.Enabled == null || d.Enabled.Value)).ToList().FirstOrDefault();
            }

            if (device != null)
            {
                // Cleared before caching so entries written here read back like other found
                // devices.
                device.IsNew = false;
                _cache.CacheTimestamped(key, device);
            }

            return device;
        }

        public Device get(int deviceId)
        {
            Device result = null;
            using (var context = new CoreContext())
            {
                // Neither cached nor filtered by Enabled; an unknown ID gives null.
                result = context.Devices.Where((d) => d.ID == deviceId).FirstOrDefault();
            }

            return result;
        }

        public Device setDeviceProtocol(int deviceId, string protocol)
        {
            return DbHelper.setDeviceProtocol(deviceId, protocol);
        }

        public Device updateDeviceVehicleData(int deviceId, string vin, string supportedMask, string brandModel, NLog.ILogger logger)
        {
            return DbHelper.updateDeviceVehicleData(deviceId, vin, supportedMask, brandModel, logger);
        }
    }
}
