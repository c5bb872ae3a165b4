using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using NLog;
using QuariVan.EF;

namespace QuariVan
{
    /// <summary>
    /// Best-effort resolution of an approximate position for a Nemo GPS "aid".
    ///
    /// The position is the device's last known location, taken from the per-device location-report
    /// cache. Failures never break the connect flow.
    ///
    /// The cached-position aid is gated by the NemoAidLocationEnabled configuration switch (default off).
    /// Positions older than NemoAidMaxPositionAgeDays (default 7) are not used.
    /// </summary>
    public class NemoGeolocationProvider : INemoGeolocationProvider
    {
        private const string LAST_LOCATION_CACHE_KEY_PREFIX = "last_location_";
        private const int DEFAULT_MAX_POSITION_AGE_DAYS = 7;

        // Elevation sent when it is unknown.
        private const int UNKNOWN_ELEVATION_METERS = 0;

        private readonly EFCache.ICache _cache;
        private readonly IConfiguration _config;
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        public NemoGeolocationProvider(EFCache.ICache cache, IConfiguration config)
        {
            _cache = cache;
            _config = config;
        }

        public Task<NemoCoordinate> ResolveAsync(Device device)
        {
            // Resolution is synchronous; the Task only matches the async interface.
            return Task.FromResult(Resolve(device));
        }

        private NemoCoordinate Resolve(Device device)
        {
            // The cache key is built from the ID, so a non-positive ID cannot match a cached
            // entry.
            if (device == null || device.ID <= 0)
            {
                return null;
            }

            // Read on every call, so changing the configuration takes effect without a restart.
            if (!IsEnabled)
            {
                _logger.Info($"Nemo cached-position aid is disabled; skipping inline ACOO for {device.IMEI}");
                return null;
            }

            try
            {
                // Key example: device 42 reads "last_location_42".
                LocationReport lastLocation = _cache.Get<LocationReport>(LAST_LOCATION_CACHE_KEY_PREFIX + device.ID.ToString());

                if (lastLocation == null)
                {
                    _logger.Info($"No cached position for Nemo {device.IMEI}; skipping inline ACOO");
                    return null;
                }

                if (!IsFreshEnough(lastLocation))
                {
                    _logger.Info($"Cached position for Nemo {device.IMEI} is older than {MaxPositionAgeDays} days; skipping inline ACOO");
                    return null;
                }

                return ToCoordinate(lastLocation);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed resolving cached position for Nemo {device.IMEI}: {ex.Message}");
                return null;
            }
        }

        private bool IsFreshEnough(LocationReport lastLocation)
        {
            // A report with no generation time counts as stale and is never used.
            if (!lastLocation.Generated_Utc.HasValue)
            {
                return false;
            }

            // Strictly newer than the cutoff. With 7 days, a report exactly 7 days old is
            // rejected.
            return lastLocation.Generated_Utc.Value > DateTime.UtcNow.AddDays(-1 * MaxPositionAgeDays);
        }

        private NemoCoordinate ToCoordinate(LocationReport lastLocation)
        {
            MainReport core = lastLocation.MainReportCore;

            if (core == null)
            {
                return null;
            }

            decimal? latitude = core.GetLatitudeDecimal();
            decimal? longitude = core.GetLongitudeDecimal();

            if (!latitude.HasValue || !longitude.HasValue)
            {
                return null;
            }

            // A 0,0 fix (typically an unset/invalid report) is not a useful aid.
            if (latitude.Value == 0m && longitude.Value == 0m)
            {
                return null;
            }

            // Defensive range check so a corrupt cached value is never written to the device.
            if (Math.Abs(latitude.Value) > 90m || Math.Abs(longitude.Value) > 180m)
            {
                return null;
            }

            // Decimal to double may lose precision far below the 1e-5 degree resolution of ACOO.
            return new NemoCoordinate((double)latitude.Value, (double)longitude.Value, UNKNOWN_ELEVATION_METERS);
        }

        /// <summary>
        /// Whether cached-position aids are enabled (default off - opt-in rollout).
        /// </summary>
        private bool IsEnabled
        {
            get
            {
                bool enabled;
                // A missing or unparsable value reads as disabled.
                return bool.TryParse(_config["NemoAidLocationEnabled"], out enabled) && enabled;
            }
        }

        private int MaxPositionAgeDays
        {
            get
            {
                int days;
                // Zero, negative or unparsable values fall back to 7 days.
                return int.TryParse(_config["NemoAidMaxPositionAgeDays"], out days) && days > 0
                    ? days
                    : DEFAULT_MAX_POSITION_AGE_DAYS;
            }
        }
    }
}
