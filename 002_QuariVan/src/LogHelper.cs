/*
 * Hands out one NLog logger per device id, named with a device prefix and tagged with a device_id
 * property, and caches it so later calls reuse the stored instance.
 */
using System.Collections.Concurrent;
using NLog;

namespace QuariVan
{
    public class LogHelper
    {
        public const string DEVICE_LOG_BASE_DIR = "logs/devices/";
        /// <summary>
        /// {0} is the device id and {1} the date; LogReaderService formats the date as yyyy-MM-dd
        /// and appends .log.
        /// </summary>
        public const string DEVICE_LOG_FILENAME_PATTERN = "device_{0}_{1}";

        private static readonly ConcurrentDictionary<string, NLog.Logger> _loggerCache = new ConcurrentDictionary<string, NLog.Logger>();

        private const string DEVICE_LOGGER_PREFIX = "device.";

        public static Logger GetLoggerForDevice(string id)
        {
            return _loggerCache.GetOrAdd(id, (deviceId) =>
            {
                return LogManager.GetLogger(DEVICE_LOGGER_PREFIX + deviceId)
                    .WithProperty("device_id", deviceId);
            });
        }
    }
}
