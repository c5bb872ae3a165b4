namespace QuariVan
{
    using Microsoft.Extensions.Configuration;
    using NLog;
    using System;
    using System.Threading.Tasks;
    using QuariVan.EF;
    using QuariVan.EFCache;

    /// <summary>
    /// Resolves the position carried by the Nemo startup ACOO aid from the device's
    /// cached last known position only.
    /// </summary>
    /// <remarks>
    /// No third-party lookup is ever made. A cached position older than the
    /// configured maximum age is treated as no position at all.
    /// </remarks>
    public class NemoGeolocationProvider : INemoGeolocationProvider
    {
        /// <summary>
        /// The entry is read under "last_location_" plus the device ID, e.g. "last_location_42".
        /// </summary>
        private const string LAST_LOCATION_CACHE_KEY_PREFIX = "last_location_";
        private const int DEFAULT_MAX_POSITION_AGE_DAYS = 7;

        /// <summary>
        /// The ACOO elevation argument used when no elevation is known.
        /// </summary>
        private const int UNKNOWN_ELEVATION_METERS = 0;

        private readonly ICache _cache;
        private readonly IConfiguration _config;
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>Initializes a new instance of the <see cref="NemoGeolocationProvider"/> class.</summary>
        public NemoGeolocationProvider(ICache cache, IConfiguration config)
        {
            _cache = cache;
            _config = config;
        }

        /// <inheritdoc/>
        public Task<NemoCoordinate> ResolveAsync(Device device)
        {
            // The lookup is synchronous and is returned as an already completed task.
            return Task.FromResult(Resolve(device));
        }

        private NemoCoordinate Resolve(Device device)
        {
            // The cache key is built from the ID, so a non-positive ID cannot have an entry.
            if (device == null || device.ID <= 0)
            {
                return null;
            }

            // Kill switch: skip the aid entirely.
            if (!IsEnabled)
            {
                // The aid is off unless the setting parses as true.
                _logger.Info($"Nemo cached-position aid is disabled; skipping inline ACOO for {device.IMEI}");
                return null;
            }

            // Cache failures return null instead of throwing, so the caller still sends TIME and
            // ATIM.
            try
            {
                LocationReport last = _cache.Get<LocationReport>(LAST_LOCATION_CACHE_KEY_PREFIX + device.ID.ToString());
                if (last == null)
                {
                    _logger.Info($"No cached position for Nemo {device.IMEI}; skipping inline ACOO");
                    return null;
                }

                if (!IsFreshEnough(last))
                {
                    _logger.Info($"Cached position for Nemo {device.IMEI} is older than {MaxPositionAgeDays} days; skipping inline ACOO");
                    return null;
                }

                return ToCoordinate(last);
            }
            catch (Exception e)
            {
                _logger.Error($"Failed resolving cached position for Nemo {device.IMEI}: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Whether a cached position is recent enough to still be a plausible fix,
        /// judged by its Generated_Utc timestamp.
        /// </summary>
        private bool IsFreshEnough(LocationReport lastLocation)
        {
            if (!lastLocation.Generated_Utc.HasValue)
            {
                return false;
            }

            // The fix must be strictly newer than the cutoff. With the 7-day default, a fix 7 days
            // and 1 second old is rejected. A fix without Generated_Utc never qualifies.
            return lastLocation.Generated_Utc.Value > DateTime.UtcNow.AddDays(-1 * MaxPositionAgeDays);
        }

        private NemoCoordinate ToCoordinate(LocationReport lastLocation)
        {
            MainReport mainReport = lastLocation.MainReportCore;
            if (mainReport == null)
            {
                return null;
            }

            decimal? latitude = mainReport.GetLatitudeDecimal();
            decimal? longitude = mainReport.GetLongitudeDecimal();

            if (!latitude.HasValue || !longitude.HasValue)
            {
                return null;
            }

            // A 0/0 position is never a usable position.
            if (latitude.Value == 0 && longitude.Value == 0)
            {
                return null;
            }

            // Exactly ±90 and ±180 are accepted.
            if (Math.Abs(latitude.Value) > 90 || Math.Abs(longitude.Value) > 180)
            {
                return null;
            }

            // The decimals are narrowed to double, and the elevation is always 0.
            return new NemoCoordinate((double)latitude.Value, (double)longitude.Value, UNKNOWN_ELEVATION_METERS);
        }

        /// <summary>Whether the cached-position aid is enabled (default: disabled).</summary>
        private bool IsEnabled
        {
            get
            {
                bool enabled;
                return bool.TryParse(_config["NemoAidLocationEnabled"], out enabled) && enabled;
            }
        }

        /// <summary>Maximum age, in days, of a cached position eligible for the aid.</summary>
        private int MaxPositionAgeDays
        {
            get
            {
                int days;
                // A missing, unparsable, zero or negative setting falls back to 7 days. The value
                // is re-read on every call.
                if (!int.TryParse(_config["NemoAidMaxPositionAgeDays"], out days) || days <= 0)
                {
                    return DEFAULT_MAX_POSITION_AGE_DAYS;
                }

                return days;
            }
        }
    }
}
