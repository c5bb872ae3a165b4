/*
 * Decides per device whether a location report's coordinates are plausible or a GPS jump: true
 * accepts, false rejects, null gives no verdict. isValid screens out missing, zero or out-of-range
 * data. It then loads the device's anchor position, timestamp, report count and stability flag
 * from the shared ICache, compares the report to the anchor by distance and elapsed time, and
 * saves the updated state. Each call is a read-modify-write of that cached state, so verdicts
 * depend on the order of reports per device.
 */
using System;
using QuariVan.EF;
using QuariVan.EFCache;

namespace QuariVan
{
    public class CheckIsGpsJump : ICheckIsGpsJump
    {
        private ICache _cache;

        private const string KEY_GPS_JUMP_CHECK_DEVICE_ID = "GPS_JUMP_CHECK.DEVICE.{0}";
        /// <summary>
        /// Six hours; a larger gap from the anchor timestamp discards the history and starts a new
        /// stabilisation run.
        /// </summary>
        private const int IGNORE_REPORTS_TIMESTAMP_DIFFERENCE_MINUTES = 360;
        private const int MIN_DISTANCE_CONSIDERED_GPS_JUMP_KM = 100;
        /// <summary>
        /// Nearby reports needed, counting the one that seeds the anchor, before the position
        /// counts as stable.
        /// </summary>
        private const int MAX_COUNT_REPORTS_TO_CONSIDER_STABLE_READING = 5;

        public CheckIsGpsJump(ICache cache)
        {
            this._cache = cache;
        }

        public bool? isValid(int deviceId, LocationReport report)
        {
            // A missing core report, missing coordinates, the 0,0 position or a missing timestamp
            // give no verdict and return before the cached state is read.
            var mainReport = report.MainReportCore;

            if (mainReport == null)
            {
                return null;
            }

            var latitude = mainReport.GetLatitudeDecimal();
            var longitude = mainReport.GetLongitudeDecimal();
            var timestamp = report.Generated_Utc;

            if (latitude == null)
            {
                return null;
            }

            if (longitude == null)
            {
                return null;
            }

            if (latitude == decimal.Zero && longitude == decimal.Zero)
            {
                return null;
            }

            if (timestamp == null)
            {
                return null;
            }

            // Out-of-range coordinates are rejected without touching the cached state.
            if (!ReportHelper.IsValidLatitude(latitude.Value) || !ReportHelper.IsValidLongitude(longitude.Value))
            {
                return false;
            }

            var data = getDeviceGpsJumpDataForDeviceId(deviceId);

            // No anchor yet: this report seeds it with a count of 1 and no verdict is given.
            if (data.Latitude == null || data.Longitude == null || data.Timestamp == null)
            {
                //Primeira vez que este device transmite coordenadas válidas
                data.CountReportsValidCoords = 1;
                data.Latitude = mainReport.GetLatitudeDecimal();
                data.Longitude = mainReport.GetLongitudeDecimal();
                data.Timestamp = report.Generated_Utc;

                saveDeviceGpsJumpData(data);

                return null;
            }
            else
            {
                var reportLatitude = mainReport.GetLatitudeDecimal();
                var reportLongitude = mainReport.GetLongitudeDecimal();

                if (reportLatitude == null || reportLongitude == null)
                {
                    return false;
                }
                else if (reportLatitude == decimal.Zero && reportLongitude == decimal.Zero)
                {
                    return false;
                }

                var dataTimestamp = data.Timestamp.Value;
                var reportTimestamp = report.Generated_Utc.Value;

                if (dataTimestamp > reportTimestamp)
                {
                    //report DESATUALIZADO (quase impossivel, mas pode ocorrer)
                    return null;
                }

                TimeSpan dif = reportTimestamp.Subtract(dataTimestamp);

                // Example: an anchor at 10:00 and a report at 16:01 give 361 minutes, so the run
                // restarts; a report at 16:00 does not. While unstable, the anchor timestamp stays
                // at the run's start, so a run longer than six hours also restarts here.
                if (dif.TotalMinutes > IGNORE_REPORTS_TIMESTAMP_DIFFERENCE_MINUTES)
                {
                    //esta desatualizado, portanto IGNORAR
                    //Primeira vez que este device transmite coordenadas válidas
                    data.IsStableCoords = false;
                    data.CountReportsValidCoords = 1;
                    data.Latitude = mainReport.GetLatitudeDecimal();
                    data.Longitude = mainReport.GetLongitudeDecimal();
                    data.Timestamp = report.Generated_Utc;

                    saveDeviceGpsJumpData(data);

                    return null;
                }

                // 6371 is the mean Earth radius in km, so distanceKm is in km and is measured from
                // the anchor rather than from the previous report.
                var distanceKm = ReportHelper.HaversineGreatCircleDistance((double)data.Latitude.Value, (double)data.Longitude.Value,
                    (double)reportLatitude.Value, (double)reportLongitude.Value, 6371);

                var isJumpingAccordingToDistance = distanceKm > MIN_DISTANCE_CONSIDERED_GPS_JUMP_KM;
                
                //deve ser considerado pulo
                if (isJumpingAccordingToDistance && data.IsStableCoords)
                {
                    return false;
                }

                //não esta pulando, estava acumulando leituras para considerar estável por isso count incrementa 1
                if (!isJumpingAccordingToDistance && !(data.IsStableCoords))
                {
                    data.CountReportsValidCoords++;

                    //estabilizou
                    if (data.CountReportsValidCoords >= MAX_COUNT_REPORTS_TO_CONSIDER_STABLE_READING)
                    {
                        data.IsStableCoords = true;
                        data.Latitude = mainReport.GetLatitudeDecimal();
                        data.Longitude = mainReport.GetLongitudeDecimal();
                        data.Timestamp = report.Generated_Utc;
                    }

                    saveDeviceGpsJumpData(data);

                    if (data.IsStableCoords)
                    {
                        return true;
                    }

                    return null;
                }

                if (!isJumpingAccordingToDistance && data.IsStableCoords)
                {
                    //estava estável e distancia é normal, apenas atualiza o ultimo registro e porta tudo bem
                    data.Latitude = mainReport.GetLatitudeDecimal();
                    data.Longitude = mainReport.GetLongitudeDecimal();
                    data.Timestamp = report.Generated_Utc;

                    saveDeviceGpsJumpData(data);

                    return true;
                }

                // Unstable and far: this position becomes the new anchor and counting restarts at
                // 1.
                if (isJumpingAccordingToDistance && !(data.IsStableCoords))
                {
                    //não estava estável e distancia é alta e houve novo pulo, reinicia a contagem
                    data.CountReportsValidCoords = 1;
                    data.Latitude = mainReport.GetLatitudeDecimal();
                    data.Longitude = mainReport.GetLongitudeDecimal();
                    data.Timestamp = report.Generated_Utc;

                    saveDeviceGpsJumpData(data);

                    return null;
                }
            }

            return null;
        }

        private DeviceGpsJumpData getDeviceGpsJumpDataForDeviceId(int deviceId)
        {
            var deviceKeyCache = String.Format(KEY_GPS_JUMP_CHECK_DEVICE_ID, deviceId);
            DeviceGpsJumpData oldData = _cache.Get<DeviceGpsJumpData>(deviceKeyCache);

            // A missing entry yields a new object with only DeviceId set; it is stored only when
            // saveDeviceGpsJumpData runs.
            if(oldData == null)
            {
                oldData = new DeviceGpsJumpData();
                oldData.DeviceId = deviceId;
            }

            return oldData;
        }

        private void saveDeviceGpsJumpData(DeviceGpsJumpData data)
        {
            var deviceKeyCache = String.Format(KEY_GPS_JUMP_CHECK_DEVICE_ID, data.DeviceId);
            _cache.Cache<DeviceGpsJumpData>(deviceKeyCache, data);
        }
    }
}
