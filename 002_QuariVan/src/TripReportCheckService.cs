/*
 * Derives trip start and trip summary reports for tracked devices from their stream of location
 * reports. It keeps all per-device progress in the shared cache under keys made of a prefix plus
 * the device ID. Each incoming report goes through check, which does one of two things: it records
 * a candidate start point, or, once one exists, it adds to the running distance, idle time, speed
 * total and maximum and tries to close the trip. Either way check then records the report as the
 * latest location. A one-minute timer also walks the registered device IDs and, for devices with a
 * start point, emits a trip start and a trip report once no moving report has been received for
 * five minutes, publishing both through the message queue. Closing a trip clears the start point
 * and the accumulators so a later moving report can open a new one.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using System.Threading;

namespace QuariVan
{
    public class TripReportCheckService : ITripReportCheckService
    {
        /// <summary>
        /// Devices the timer visits, filled only through AddDeviceId. Both HasDeviceId and the
        /// timer pass read from a copy of the list rather than the list itself.
        /// </summary>
        private List<int> _deviceIds;
        private EFCache.ICache _cache;
        private ILoggerFactory _loggerFactory;
        private ILocationReportRepository _locationReportRepository;
        private IDeviceRepository _deviceRepository;
        private NLog.ILogger _logger;
        private IMQ _mq;
        private IConfiguration _configuration;
        /// <summary>
        /// Created by start and disposed by stop; its callback runs on a thread-pool thread.
        /// </summary>
        private Timer _scheduledTask;

        /// <summary>
        /// Minutes. It has two roles: how long since the last moving report was received before a
        /// trip may close, and the shortest span from start to latest location that is saved as a
        /// trip.
        /// </summary>
        const int DEFAULT_MIN_TRIP_DURATION = 5;
        /// <summary>
        /// 604800 seconds, seven days; a single gap between consecutive reports longer than this is
        /// not added to idle time at all.
        /// </summary>
        const int MAX_IDLE_GAP_SECONDS = 7 * 24 * 60 * 60;
        /// <summary>
        /// Speed that a report with IsOldPositionFlag set must exceed to count as moving in
        /// GetReportTypeFromSpeed; reports without that flag need only a speed above zero.
        /// </summary>
        const double MIN_SPEED_NO_GPS_MOVING_METERS_PER_HOUR = 10000.0;
        /// <summary>
        /// Used only by doCheckStartLocation: a report slower than this cannot open a trip. Changed
        /// through setMinimumSpeedToConsiderMoving.
        /// </summary>
        private int _minimumSpeedToConsiderMoving = 1;
        
        public TripReportCheckService(IConfiguration configuration, EFCache.ICache cache, ILoggerFactory loggerFactory, ILocationReportRepository locationReportRepository, IDeviceRepository deviceRepository, IMQ mq)
        {
            _configuration = configuration;
            _cache = cache;
            _loggerFactory = loggerFactory;
            _locationReportRepository = locationReportRepository;
            _deviceRepository = deviceRepository;
            _mq = mq;
            _logger = _loggerFactory.getLogger(this);
            _deviceIds = new List<int>();
        }

        public void start()
        {
            // The first run comes 60 seconds after start, then one every 60 seconds.
            _scheduledTask = new Timer(ScheduledTask, null, 60000, 60000);
        }

        public void stop()
        {
            // Null-conditional so stop may be called before start or twice; a callback already
            // running may still finish after Dispose returns.
            _scheduledTask?.Dispose();
            _scheduledTask = null;
        }

        public void AddDeviceId(int deviceId)
        {
            if (!HasDeviceId(deviceId))
            {
                _deviceIds.Add(deviceId);
            }
        }

        public bool HasDeviceId(int deviceId)
        {
            // Looks up the ID in a snapshot, the same pattern generateTripReports uses when
            // iterating.
            List<int> deviceIdsCopy = new List<int>(_deviceIds);
            return (deviceIdsCopy.IndexOf(deviceId) != -1);
        }

        /// <summary>
        /// Handles one incoming report and returns a trip report if this report closed a trip,
        /// otherwise null. A null device or a report failing isValidLocation returns null at once
        /// without touching the cache.
        /// </summary>
        public EF.LocationReport check(EF.Device device, EF.LocationReport lr, DateTime currentDt)
        {
            if (device == null) return null;
            if (!isValidLocation(lr)) return null;
            EF.LocationReport tripReport = null;

            if (HasStartLocation(device.ID))
            {
                // These steps compare against last_location_, which doCheckLastReports replaces
                // only afterwards. If that update ran first, each step would see the current
                // report as the cached one and skip.
                doComputeDistanceFromLastLocationReport(lr);
                doComputeIdleTimeFromLastLocationReport(lr);
                doComputeTotalSpeed(lr);
                doCheckMaxSpeed(lr);
                // Failures while closing the trip are logged rather than thrown, so the report is
                // still recorded as the latest location below.
                try
                {
                    tripReport = doCheckAndUpdateTripReport(device, lr, currentDt);
                }
                catch (Exception ex)
                {
                    _logger.Error("Trip report error: " + ex.Message);
                }
            }
            else
            {
                // set start location
                doCheckStartLocation(lr);
            }

            // Runs in both branches, so the latest, moving and parked anchors are updated whether
            // or not a start location exists.
            if (lr != null) doCheckLastReports(lr);

            return tripReport;
        }

        /// <summary>
        /// Returns Moving when the device has either a GPS fix or a cached start location and its
        /// speed passes the test for its flag. Otherwise it returns Stopped when a start location
        /// exists and Parked when none does. For example, with IsOldPositionFlag set and speed
        /// 12000 the result is Moving only if a start location is cached; with speed 5000 it is
        /// Stopped or Parked. The speed argument is used, not the report's own speed.
        /// </summary>
        public EReportType GetReportTypeFromSpeed(double? speed, EF.LocationReport lr)
        {
            var mainReport = lr.MainReportCore;
            bool hasGPS = !lr.IsOldPositionFlag;
            bool hasTripStart = HasStartLocation(lr.Device_ID);

            bool movingGpsCheck = lr.IsOldPositionFlag && speed.HasValue && speed.Value > MIN_SPEED_NO_GPS_MOVING_METERS_PER_HOUR;
            bool movingGpsOffCheck = !lr.IsOldPositionFlag && speed.HasValue && speed.Value > 0;

            if (((hasGPS || hasTripStart)) && (movingGpsCheck || movingGpsOffCheck))
            {
                return EReportType.Moving;
            }
            if (HasStartLocation(lr.Device_ID))
            {
                return EReportType.Stopped;
            }
            return EReportType.Parked;
        }

        /// <summary>
        /// Every exception is logged here, so a failed pass ends quietly and the next tick runs as
        /// scheduled.
        /// </summary>
        private void ScheduledTask(object state)
        {
            try
            {
                generateTripReports();
            }
            catch (Exception ex)
            {
                _logger.Error("Generate trip reports error: " + ex.Message);
            }
        }

        /// <summary>
        /// Timer pass over every registered device. Only devices with a cached start location are
        /// loaded from the repository. Both checks run with the current UTC time and no current
        /// report, so the speed test on a current report is skipped. The trip start check runs
        /// first and sets trip_started_; the trip report check tests nearly the same conditions, so
        /// one pass can emit the start and then the report, and closing the trip deletes
        /// trip_started_ again.
        /// </summary>
        protected void generateTripReports()
        {
            List<int> deviceIdsCopy = new List<int>(_deviceIds);
            foreach (int deviceId in deviceIdsCopy)
            {
                if (_cache.Get<EF.LocationReport>("start_location_" + deviceId) != null)
                {
                    EF.Device device = _deviceRepository.get(deviceId);
                    if (device != null)
                    {
                        // do check trip start
                        EF.LocationReport tripStart = doCheckTripStart(device, null, DateTime.UtcNow);
                        // Publishing is skipped when no queue was supplied; the report has already
                        // been saved by the generator.
                        if (_mq != null && tripStart != null) _mq.PublishMessage(device, tripStart);
                        // do check trip report
                        EF.LocationReport tripReport = null;
                        try
                        {
                            tripReport = doCheckAndUpdateTripReport(device, null, DateTime.UtcNow);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("Trip report error: " + ex.Message);
                        }
                        if (_mq != null && tripReport != null) _mq.PublishMessage(device, tripReport);
                    }
                }
            }
        }

        /// <summary>
        /// Closes the open trip of a device if its start, latest and moving anchors are cached with
        /// actual times and five minutes have passed since the last moving report was received.
        /// Returns the saved trip report, or null when the trip is not ready, an anchor was
        /// unusable, or the trip span is too short. Called with the current report from check and
        /// with null from the timer.
        /// </summary>
        protected EF.LocationReport doCheckAndUpdateTripReport(EF.Device device, EF.LocationReport lrNow, DateTime currentDt)
        {
            int deviceId = device.ID;
            EF.LocationReport lrStart = _cache.Get<EF.LocationReport>("start_location_" + deviceId);
            EF.LocationReport lrLast = _cache.Get<EF.LocationReport>("last_location_" + deviceId);
            EF.LocationReport lrLastMoving = _cache.Get<EF.LocationReport>("last_moving_location_" + deviceId);
            EF.LocationReport lrLastParked = _cache.Get<EF.LocationReport>("last_parked_location_" + deviceId);

            // Without these three anchors there is nothing to close, and the cache is left
            // untouched.
            if (lrStart == null || lrLast == null || lrLastMoving == null) return null;

            // An anchor without an actual time cannot be used, so it is dropped together with
            // trip_started_, and closing waits for later reports; the same rule applies to each
            // anchor below.
            if (lrStart.DateTime_Actual == null)
            {
                _cache.Delete("start_location_" + deviceId);
                _cache.Delete("trip_started_" + deviceId);
                return null;
            }

            if (lrLast.DateTime_Actual == null)
            {
                _cache.Delete("last_location_" + deviceId);
                _cache.Delete("trip_started_" + deviceId);
                return null;
            }

            if (lrLastMoving.DateTime_Actual == null)
            {
                _cache.Delete("last_moving_location_" + deviceId);
                _cache.Delete("trip_started_" + deviceId);
                return null;
            }

            if (lrLastParked != null)
            {
                if (lrLastParked.DateTime_Actual == null)
                {
                    _cache.Delete("last_parked_location_" + deviceId);
                    _cache.Delete("trip_started_" + deviceId);
                    return null;
                }
            }

            // A current report with no main report or a positive speed leaves the trip open; a
            // null or zero speed lets closing continue.
            if (lrNow != null)
            {
                var mr = lrNow.MainReportCore;
                if (mr == null || (mr != null && mr.Speed != null && mr.Speed > 0))
                {
                    return null;
                }
            }
            
            // Measured from when the last moving report was received, not its actual time, against
            // the caller's clock. With the 5-minute limit, a moving report received at 10:00 lets
            // the trip close from 10:05 on; earlier calls return null and keep every key. A
            // missing received time throws, which both callers catch and log.
            TimeSpan travelTime = currentDt - lrLastMoving.DateTime_Received.Value;
            EF.LocationReport tripReport = null;
            if (travelTime.TotalMinutes >= DEFAULT_MIN_TRIP_DURATION)
            {
                tripReport = new EF.LocationReport();
                EF.TripReport trip = new EF.TripReport();

                DateTime dtStart = (DateTime)lrStart.DateTime_Actual;
                DateTime dtEnd = (DateTime)lrLast.DateTime_Actual;

                var mainReportStart = lrStart.MainReportCore;
                var mainReportEnd = lrLast.MainReportCore;
                // A parked location older than the latest location supplies the start coordinates,
                // so the trip begins where the device last parked; Start_Time still comes from the
                // start location.
                if (lrLastParked != null && lrLastParked.MainReportCore != null 
                    && lrLastParked.DateTime_Actual < dtEnd)
                {
                    mainReportStart = lrLastParked.MainReportCore;
                }

                tripReport.Device_ID = deviceId;
                tripReport.Type = (int)EReportEnums.TripReport;
                // Times come from the latest location, while DateTime_Received records when this
                // report was built.
                tripReport.Generated_Utc = lrLast.Generated_Utc;
                tripReport.DateTime_Actual = dtEnd;
                tripReport.DateTime_Received = DateTime.UtcNow;
                tripReport.IsOldPositionFlag = false;

                trip.Start_Time = dtStart.ToString("HH:mm");
                trip.Start_Latitude = mainReportStart.Latitude;
                trip.Start_Longitude = mainReportStart.Longitude;
                trip.End_Latitude = mainReportEnd.Latitude;
                trip.End_Longitude = mainReportEnd.Longitude;
                trip.End_Time = dtEnd.ToString("HH:mm");
                
                // Span from the start location's actual time to the latest location's; days appear
                // only from one day up. For example, 26 hours 30 minutes gives 01:02:30, and 90
                // minutes gives 01:30.
                TimeSpan durationBetweenTrips = dtEnd - dtStart;
                if (durationBetweenTrips.TotalDays >= 1)
                {
                    trip.Trip_Time = durationBetweenTrips.ToString(@"dd\:hh\:mm");
                }
                else
                {
                    trip.Trip_Time = durationBetweenTrips.ToString(@"hh\:mm");
                }
                
                // Accumulators are cached as strings; a missing one counts as zero.
                string strDistanceCopy = _cache.GetString("last_distance_" + deviceId);
                float distanceCopy = 0;
                if (!string.IsNullOrEmpty(strDistanceCopy))
                {
                    distanceCopy = Convert.ToSingle(strDistanceCopy);
                }
                trip.Trip_Distance = distanceCopy;

                string strMaxSpeedCopy = _cache.GetString("last_max_speed_" + deviceId);
                float maxSpeedCopy = 0;
                if (!string.IsNullOrEmpty(strMaxSpeedCopy))
                {
                    maxSpeedCopy = Convert.ToSingle(strMaxSpeedCopy);
                }
                trip.Max_Speed = maxSpeedCopy;

                // Compute for idle time
                string idleTimeDoubleStr = _cache.GetString("last_idle_time_seconds_" + deviceId);
                if (!string.IsNullOrEmpty(idleTimeDoubleStr))
                {
                    double idleTimeDouble = Convert.ToDouble(idleTimeDoubleStr);
                    // Idle time is clamped to between zero and the trip span, so 9000 idle seconds
                    // on a 2-hour trip is reported as 02:00. Idle_Time stays unset when no idle
                    // value is cached.
                    if (idleTimeDouble > durationBetweenTrips.TotalSeconds) idleTimeDouble = durationBetweenTrips.TotalSeconds;
                    if (idleTimeDouble < 0) idleTimeDouble = 0;

                    TimeSpan idleTimeSpan = TimeSpan.FromSeconds(idleTimeDouble);
                    if (idleTimeSpan.TotalDays >= 1)
                    {
                        trip.Idle_Time = idleTimeSpan.ToString(@"dd\:hh\:mm");
                    }
                    else
                    {
                        trip.Idle_Time = idleTimeSpan.ToString(@"hh\:mm");
                    }
                }

                // Compute for avg speed
                string strTotalSpeedCopy = _cache.GetString("last_total_speed_" + deviceId);
                string strTotalSpeedRecordCountCopy = _cache.GetString("last_speed_record_count_" + deviceId);
                double avgSpeed = 0;
                // Average of the speeds that doComputeTotalSpeed counted, rounded to a whole
                // number; for example, a total of 390 over 3 records gives 130. A count of zero
                // gives 0, and Avg_Speed is left unset when either string is missing.
                if (!string.IsNullOrEmpty(strTotalSpeedCopy) && !string.IsNullOrEmpty(strTotalSpeedRecordCountCopy))
                {
                    double forAvgSpeedComputation = Convert.ToDouble(strTotalSpeedCopy);
                    int forTotalSpeedRecordcount = Convert.ToInt32(strTotalSpeedRecordCountCopy);
                    if (forTotalSpeedRecordcount > 0)
                    {
                        avgSpeed = forAvgSpeedComputation / forTotalSpeedRecordcount;
                    }
                    trip.Avg_Speed = Convert.ToSingle(Math.Round(avgSpeed, 0));
                }

                // Assign trip report core
                tripReport.TripReportCore = trip;

                // This test uses the actual trip span, unlike the received-time test above. A span
                // under five minutes logs the two anchor IDs and returns null instead of saving.
                if (durationBetweenTrips.TotalMinutes >= DEFAULT_MIN_TRIP_DURATION)
                {
                    // save and return trip report
                    tripReport.OtherInfo = "Info: Server Generated";
                    _locationReportRepository.save(tripReport);
                    _logger.Info($"Trip Report Generated: {tripReport.ID}");
                }
                else
                {
                    _logger.Info($"Invalid Parameters for Trip Report Generation: start {lrStart.ID}, end {lrLast.ID}");
                    tripReport = null;
                }
            }
            else
            {
                return null;
            }
            
            // clean cache
            _cache.Delete("start_location_" + deviceId);
            _cache.Delete("last_parked_location_" + deviceId);
            _cache.Delete("last_distance_" + deviceId);
            _cache.Delete("last_idle_time_seconds_" + deviceId);
            _cache.Delete("last_max_speed_" + deviceId);
            _cache.Delete("last_total_speed_" + deviceId);
            _cache.Delete("last_speed_record_count_" + deviceId);
            _cache.Delete("trip_started_" + deviceId);
            
            return tripReport;
        }

        /// <summary>
        /// Adds the distance from the cached latest location to this report onto last_distance_.
        /// Only a report strictly newer than the cached one counts, so repeated or out-of-order
        /// reports add nothing. If either actual time is null, the comparison is false and the
        /// distance is still added. For example, reports at A, B and C add AB and then BC.
        /// </summary>
        protected void doComputeDistanceFromLastLocationReport(EF.LocationReport lr)
        {
            if (lr == null || lr.MainReportCore == null) return;

            int deviceId = lr.Device_ID;
            EF.LocationReport lrCache = _cache.Get<EF.LocationReport>("last_location_" + deviceId);

            if (lrCache == null) return;

            if(lrCache.DateTime_Actual >= lr.DateTime_Actual)
            {
                return;
            }

            string strDistanceCopy = _cache.GetString("last_distance_" + deviceId);
            double distanceCopy = 0;
            if (!string.IsNullOrEmpty(strDistanceCopy))
            {
                distanceCopy = Convert.ToDouble(strDistanceCopy);
            }

            var mr = lr.MainReportCore;
            var mrCache = lrCache.MainReportCore;

            if (mr == null || mrCache == null) return;

            double newLat = Convert.ToDouble(mr.Latitude);
            double newLon = Convert.ToDouble(mr.Longitude);
            double oldLat = Convert.ToDouble(mrCache.Latitude);
            double oldLon = Convert.ToDouble(mrCache.Longitude);
            var newPos = new GeoCoordinate(newLat, newLon);
            var oldPos = new GeoCoordinate(oldLat, oldLon);
            double distance = oldPos.GetDistanceTo(newPos);

            distanceCopy = distanceCopy + distance;

            _cache.Cache("last_distance_" + deviceId, distanceCopy.ToString());
        }

        /// <summary>
        /// Adds the gap between the cached latest location and this report to
        /// last_idle_time_seconds_ when this report's speed is below 100. For example, a cached
        /// report at 10:00:00 and one at 10:02:30 with speed 40 add 150 seconds, while the same
        /// pair with speed 120 adds nothing. A gap above seven days is dropped, not capped.
        /// </summary>
        protected void doComputeIdleTimeFromLastLocationReport(EF.LocationReport lr)
        {
            if (lr == null) return;

            int deviceId = lr.Device_ID;
            EF.LocationReport lrCache = _cache.Get<EF.LocationReport>("last_location_" + deviceId);

            if (lrCache == null) return;

            if (lrCache.DateTime_Actual >= lr.DateTime_Actual)
            {
                return;
            }

            string idleTimeSecondsCopy = _cache.GetString("last_idle_time_seconds_" + deviceId);
            double idleTimeSecondsDouble = 0;
            if (!string.IsNullOrEmpty(idleTimeSecondsCopy))
            {
                idleTimeSecondsDouble = Convert.ToDouble(idleTimeSecondsCopy);
            }

            var mr = lr.MainReportCore;
            var mrCache = lrCache.MainReportCore;

            if (mr == null || mrCache == null) return;

            if(mr.Speed != null && mr.Speed < 100 && lr.DateTime_Actual != null)
            {
                double idleTimeSecondsDoubleNew = (lr.DateTime_Actual.Value - lrCache.DateTime_Actual.Value).TotalSeconds;
                if (idleTimeSecondsDoubleNew > MAX_IDLE_GAP_SECONDS)
                {
                    return;
                }
                idleTimeSecondsDouble = idleTimeSecondsDouble + idleTimeSecondsDoubleNew;

                _cache.Cache("last_idle_time_seconds_" + deviceId, idleTimeSecondsDouble.ToString());
            }
        }

        /// <summary>
        /// Sums and counts only speeds of 100 and above, the complement of the idle threshold, so
        /// slow reports do not pull the average down. For example, speeds 120, 80 and 140 leave a
        /// total of 260 over 2 records.
        /// </summary>
        protected void doComputeTotalSpeed(EF.LocationReport lr)
        {
            if (lr == null || lr.MainReportCore == null) return;

            int deviceId = lr.Device_ID;

            string totalSpeedCopy = _cache.GetString("last_total_speed_" + deviceId);
            double totalSpeedDouble = 0;
            if (!string.IsNullOrEmpty(totalSpeedCopy))
            {
                totalSpeedDouble = Convert.ToDouble(totalSpeedCopy);
            }

            string totalSpeedRecordsCopy = _cache.GetString("last_speed_record_count_" + deviceId);
            int totalSpeedRecordsInt = 0;
            if (!string.IsNullOrEmpty(totalSpeedRecordsCopy))
            {
                totalSpeedRecordsInt = Convert.ToInt32(totalSpeedRecordsCopy);
            }

            var mr = lr.MainReportCore;
            
            if (mr.Speed != null && mr.Speed >= 100)
            {
                totalSpeedDouble = totalSpeedDouble + (mr.Speed != null ? (double)mr.Speed : 0.0);
                totalSpeedRecordsInt = totalSpeedRecordsInt + 1;
                _cache.Cache("last_total_speed_" + deviceId, totalSpeedDouble.ToString());
                _cache.Cache("last_speed_record_count_" + deviceId, totalSpeedRecordsInt.ToString());
            }
        }

        /// <summary>
        /// Keeps the highest speed seen since the last trip closed; a null speed counts as 0 and
        /// never lowers the stored value.
        /// </summary>
        protected void doCheckMaxSpeed(EF.LocationReport lr)
        {
            if (lr == null || lr.MainReportCore == null) return;

            int deviceId = lr.Device_ID;

            string maxSpeedCopy = _cache.GetString("last_max_speed_" + deviceId);
            double maxSpeedDouble = 0;
            if(!string.IsNullOrEmpty(maxSpeedCopy))
            {
                maxSpeedDouble = Convert.ToDouble(maxSpeedCopy);
            }
            
            var mr = lr.MainReportCore;
            double tempMaxSpeed = mr.Speed == null ? 0 : (double) mr.Speed;
            if (tempMaxSpeed > maxSpeedDouble)
            {
                _cache.Cache("last_max_speed_" + deviceId, tempMaxSpeed.ToString());
            }
        }

        /// <summary>
        /// The presence of this key is what check and GetReportTypeFromSpeed treat as an open trip,
        /// whatever its value.
        /// </summary>
        public bool HasStartLocation(int deviceId)
        {
            return _cache.HasKey("start_location_" + deviceId);
        }

        /// <summary>
        /// Records this report as the trip start when it is fast enough and not older than the
        /// cached latest location. CacheIfNotExist keeps any existing start, so the first
        /// qualifying report wins.
        /// </summary>
        protected void doCheckStartLocation(EF.LocationReport lr)
        {
            if (lr == null || lr.MainReportCore == null) return;
            
            var mainReport = lr.MainReportCore;
            // Null, zero or below-threshold speeds cannot open a trip; with the default threshold
            // of 1, any speed of at least 1 qualifies.
            if (mainReport == null || mainReport.Speed == null || mainReport.Speed == 0) return;
            if (mainReport.Speed < _minimumSpeedToConsiderMoving) return;
            // A report older than the cached latest location must not become the start; equal
            // times, or a missing time on either side, are allowed through.
            if (_cache.HasKey("last_location_" + lr.Device_ID))
            {
                var lastLr = _cache.Get<EF.LocationReport>("last_location_" + lr.Device_ID);
                if (lastLr.DateTime_Actual != null &&
                    lr.DateTime_Actual != null &&
                    lastLr.DateTime_Actual > lr.DateTime_Actual)
                {
                    return;
                }
            }
            _cache.CacheIfNotExist("start_location_" + lr.Device_ID, lr);
        }

        /// <summary>
        /// Updates the latest, last moving and last parked anchors, each only when this report is
        /// newer than the stored one or none is stored. The moving and parked anchors also require
        /// a matching Type. A report without an actual time updates none of the three. A stored
        /// anchor with a null time is never replaced here; the trip checks delete such anchors
        /// instead. last_received_ is overwritten every time, whatever the order.
        /// </summary>
        protected void doCheckLastReports(EF.LocationReport lr)
        {
            EF.LocationReport lrCache = _cache.Get<EF.LocationReport>("last_location_" + lr.Device_ID);
            EF.LocationReport lrCacheMoving = _cache.Get<EF.LocationReport>("last_moving_location_" + lr.Device_ID);
            EF.LocationReport lrCacheParked = _cache.Get<EF.LocationReport>("last_parked_location_" + lr.Device_ID); 

            if (lr.DateTime_Actual != null
                && (lrCache == null || (lrCache != null && lrCache.DateTime_Actual < lr.DateTime_Actual)))
            {
                _cache.Cache("last_location_" + lr.Device_ID, lr);
            }

            if (lr.DateTime_Actual != null
                && (lrCacheMoving == null || (lrCacheMoving != null && lrCacheMoving.DateTime_Actual < lr.DateTime_Actual)))
            {
                if(lr.Type == (int) EReportEnums.Moving) _cache.Cache("last_moving_location_" + lr.Device_ID, lr);
            }

            if (lr.DateTime_Actual != null
                && (lrCacheParked == null || (lrCacheParked != null && lrCacheParked.DateTime_Actual < lr.DateTime_Actual)))
            {
                if (lr.Type == (int)EReportEnums.Parked) _cache.Cache("last_parked_location_" + lr.Device_ID, lr);
            }

            _cache.Cache("last_received_" + lr.Device_ID, lr);
        }

        /// <summary>
        /// Decides whether the timer may emit a trip start. It returns false when trip_started_ is
        /// already true; otherwise it applies the same anchor, current-speed and five-minute tests
        /// as doCheckAndUpdateTripReport. Unlike there, an unusable anchor is deleted without
        /// clearing trip_started_.
        /// </summary>
        private bool canGenerateTripStart(EF.Device device, EF.LocationReport lrNow, DateTime currentDt)
        {   
            if(_cache.HasKey("trip_started_" + device.ID))
            {
                if(_cache.Get<bool>("trip_started_" + device.ID))
                {
                    return false;
                }
            }
            int deviceId = device.ID;
            EF.LocationReport lrStart = _cache.Get<EF.LocationReport>("start_location_" + deviceId);
            EF.LocationReport lrLast = _cache.Get<EF.LocationReport>("last_location_" + deviceId);
            EF.LocationReport lrLastMoving = _cache.Get<EF.LocationReport>("last_moving_location_" + deviceId);
            EF.LocationReport lrLastParked = _cache.Get<EF.LocationReport>("last_parked_location_" + deviceId);

            if (lrStart == null || lrLast == null || lrLastMoving == null) return false;

            if (lrStart.DateTime_Actual == null)
            {
                _cache.Delete("start_location_" + deviceId);
                return false;
            }

            if (lrLast.DateTime_Actual == null)
            {
                _cache.Delete("last_location_" + deviceId);
                return false;
            }

            if (lrLastMoving.DateTime_Actual == null)
            {
                _cache.Delete("last_moving_location_" + deviceId);
                return false;
            }

            if (lrLastParked != null)
            {
                if (lrLastParked.DateTime_Actual == null)
                {
                    _cache.Delete("last_parked_location_" + deviceId);
                    return false;
                }
            }

            if (lrNow != null)
            {
                var mr = lrNow.MainReportCore;
                if (mr == null || (mr != null && mr.Speed != null && mr.Speed > 0))
                {
                    return false;
                }
            }

            TimeSpan travelTime = currentDt - (DateTime) lrLastMoving.DateTime_Received;
            if (travelTime.TotalMinutes < DEFAULT_MIN_TRIP_DURATION)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds and saves a TripStart report stamped with the latest location's actual time. Its
        /// main report is copied field by field from the start location, or from the last parked
        /// location when that is older than the latest. Relies on canGenerateTripStart having just
        /// confirmed that the start and latest anchors exist.
        /// </summary>
        private EF.LocationReport generateTripStart(int deviceId)
        {
            if (_cache.Get<bool>("trip_started_" + deviceId))
            {
                return null;
            }
            EF.LocationReport lrStart = _cache.Get<EF.LocationReport>("start_location_" + deviceId);
            EF.LocationReport lrLast = _cache.Get<EF.LocationReport>("last_location_" + deviceId);
            EF.LocationReport lrLastParked = _cache.Get<EF.LocationReport>("last_parked_location_" + deviceId);

            EF.LocationReport tripStart = new EF.LocationReport();
            EF.MainReport mr = new EF.MainReport();
            
            DateTime dtEnd = (DateTime) lrLast.DateTime_Actual;

            var mainReportStart = lrStart.MainReportCore;
            var mainReportEnd = lrLast.MainReportCore;
            if (lrLastParked != null 
                && lrLastParked.MainReportCore != null 
                && lrLastParked.DateTime_Actual < dtEnd)
            {
                mainReportStart = lrLastParked.MainReportCore;
            }

            tripStart.Device_ID = deviceId;
            tripStart.Type = (int)EReportEnums.TripStart;
            tripStart.Generated_Utc = lrLast.Generated_Utc;
            tripStart.DateTime_Actual = dtEnd;
            tripStart.DateTime_Received = DateTime.UtcNow;
            tripStart.IsOldPositionFlag = false;

            mr.Distance = mainReportStart.Distance;
            mr.Bearing = mainReportStart.Bearing;
            mr.Landmark = mainReportStart.Landmark;
            mr.Latitude = mainReportStart.Latitude;
            mr.Longitude = mainReportStart.Longitude;
            mr.Speed = mainReportStart.Speed;
            mr.Direction = mainReportStart.Direction;
            mr.Force = mainReportStart.Force;
            mr.Info_Details = mainReportStart.Info_Details;
            mr.Generated_Utc = mainReportStart.Generated_Utc;
            
            tripStart.MainReportCore = mr;

            tripStart.OtherInfo = "Info: Server Generated";

            // The flag is cached before the save, so a save that throws still leaves the trip
            // marked as started. Later passes will not retry until doCheckAndUpdateTripReport
            // deletes the flag.
            _cache.Cache<bool>("trip_started_" + deviceId, true);
            _locationReportRepository.save(tripStart);
            _logger.Info($"Trip Start Generated: {tripStart.ID} Device ID {deviceId}");

            return tripStart;
        }

        /// <summary>
        /// Only the generation step is guarded; its exceptions are logged and yield null.
        /// </summary>
        private EF.LocationReport doCheckTripStart(EF.Device device, EF.LocationReport lrNow, DateTime currentDt)
        {
            if (canGenerateTripStart(device, lrNow, currentDt))
            {
                try
                {
                    return generateTripStart(device.ID);
                }
                catch (Exception ex)
                {
                    _logger.Error("Trip start error: " + ex.Message);
                }
            }
            return null;
        }

        /// <summary>
        /// Rejects null or deleted reports, reports without a main report, and coordinates that do
        /// not parse as numbers under the current culture. It also rejects the exact point 0,0; any
        /// other parsed pair passes, even one out of range.
        /// </summary>
        bool isValidLocation(EF.LocationReport lr)
        {
            if (lr == null || ((lr.DeleteFlag != null && (bool)lr.DeleteFlag))) return false;
            var mr = lr.MainReportCore;
            if (mr == null) return false;
            double lat = 0.0;
            double lon = 0.0;
            if (!double.TryParse(mr.Latitude, out lat)) return false;
            if (!double.TryParse(mr.Longitude, out lon)) return false;
            if (lat == 0 && lon == 0) return false;
            return true;
        }

        /// <summary>
        /// Affects only later calls to doCheckStartLocation; a start location already cached is
        /// kept.
        /// </summary>
        public void setMinimumSpeedToConsiderMoving(int speed)
        {
            _minimumSpeedToConsiderMoving = speed;
        }
    }
}
