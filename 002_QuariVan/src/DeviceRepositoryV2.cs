/*
 * Looks up and creates device records with a cache in front of the database. Lookups first check
 * the cache under a key built from the raw device id and go to the database only on a miss; the
 * database side works with the IMEI formatted for the device type. Whether unknown devices are
 * created on first contact is decided once, from configuration.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Configuration;
using QuariVan.EF;
using QuariVan.EFCache;

namespace QuariVan
{
    public class DeviceRepositoryV2 : IDeviceRepository
    {
        /// <summary>
        /// Cache key pattern; for example, device id 123 becomes DEVICE_123.
        /// </summary>
        private const string DEVICE_KEY = "DEVICE_{0}";
        private ICache _cache;

        private readonly bool _autoAddDevices;

        public DeviceRepositoryV2
            (
                ICache cache,
                IConfiguration config
            )
        {
            _cache = cache;
            // A missing setting means devices are auto-added.
            _autoAddDevices = config.GetValue<bool>("AutoAddDevices", true);
        }

        public Device getOrAddDevice
            (
                string deviceId,
                EDeviceType deviceType
            )
        {
            var key = string.Format(DEVICE_KEY, deviceId);

            var d = _cache.Get<Device>(key);

            if (d != null)
            {
                return d;
            }

            // Formatting applies only to the database lookup; the cache entry stays under the
            // unformatted id.
            d = DbHelper.getOrAddDevice(Helper.getFormattedImei(deviceId, deviceType), deviceType);

            _cache.Cache<Device>(key, d);

            return d;
        }


        public Device getOrAddDeviceIfAutoAdd
           (
               string deviceId,
               EDeviceType deviceType
           )
        {
            var key = string.Format(DEVICE_KEY, deviceId);

            var d = _cache.Get<Device>(key);

            if (d != null)
            {
                return d;
            }

            var imei = Helper.getFormattedImei(deviceId, deviceType);

            // With auto-add off, only existing devices are returned, marked as not new. A null
            // result is not cached, so an unknown id goes to the database on every call.
            if (_autoAddDevices)
            {
                d = DbHelper.getOrAddDevice(imei, deviceType);
            }
            else
            {

                d = DbHelper.getDevice(imei);

                if (d != null) { d.IsNew = false; }
            }

            if (d != null)
            {
                _cache.Cache<Device>(key, d);
            }

            return d;
        }

        /// <summary>
        /// Inserts directly, bypassing the cache, with fixed placeholder values. IsNew is set only
        /// after SaveChanges succeeds, and the new device is then added to the administrators
        /// group.
        /// </summary>
        public Device addDevice
            (
                string deviceId,
                EDeviceType deviceType
            )
        {
            Device d;

            using (CoreContext ctx = new CoreContext())
            {

                d = new Device();
                d.Name = deviceId;
                d.Mobile_No = "Unknown";
                d.DeviceType = (int)deviceType;
                d.IMEI = deviceId;
                d.Password = "123456";
                d.Enabled = true;
                d.Flag = true;
                d.DateTimeCreated = DateTime.Now;
                d.DateTimeLastModified = DateTime.Now;

                ctx.Devices.Add(d);
                ctx.SaveChanges();
                d.IsNew = true;

                DbHelper.addToAdministratorsGroup(d);
            }

            return d;
        }

        public Device getByImei(string imei)
        {
            var key = string.Format(DEVICE_KEY, imei);

            var d = _cache.Get<Device>(key);

            if (d != null)
            {
                return d;
            }

            using (CoreContext ctx = new CoreContext())
            {
                // Matches by suffix among enabled devices, where a null Enabled counts as enabled:
                // an imei of 12345 would match a stored 0012345. All matches are loaded into
                // memory before the first is taken.
                d = ctx.Devices
                               .Where(d => d.IMEI.EndsWith(imei) && (d.Enabled == null || d.Enabled.Value))
                               .ToList()
                               .FirstOrDefault();
            }

            if (d != null)
            {
                d.IsNew = false;

                _cache.Cache<Device>(key, d);
            }

            return d;
        }

        /// <summary>
        /// Always reads the database; results of this lookup are not cached.
        /// </summary>
        public Device get(int deviceId)
        {
            Device d = null;

            using (CoreContext ctx = new CoreContext())
            {
                d = ctx.Devices
                        .Where(o => o.ID == deviceId)
                        .FirstOrDefault();
            }

            return d;
        }

        public Device setDeviceProtocol
            (
                int deviceId,
                string protocol
            )
        {
            return DbHelper.setDeviceProtocol(deviceId, protocol);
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
            return DbHelper.updateDeviceVehicleData(deviceId, vin, supportedMask, brandModel, logger);
        }
    }
}
