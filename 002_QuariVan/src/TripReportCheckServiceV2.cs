/*
 * Turns each device's stream of location reports into server-generated trip start and trip end
 * reports. Each device's in-progress trip state is kept in a shared cache under keys made of a
 * name plus the device ID. check validates a report, and once a start location exists it adds to
 * the cached distance, idle time, speed total and maximum, and records ignition events. For
 * certain report types it then tries to emit a trip start and a finished trip, saving them through
 * the repository and publishing them on the message queue. A one-minute timer revisits cached
 * ignition-off reports for registered devices, so a trip can close even when no further report
 * arrives. doCheckLastReports runs after the trip logic, so the accumulators and trip checks
 * compare each new report with the previous last location.
 */
using Microsoft.Extensions.Configuration;
using NLog;
using System;
using System.Collections.Generic;
using System.Threading;
using QuariVan.EF;
using QuariVan.EFCache;

namespace QuariVan
{
    /// <summary>
    /// All per-device trip state lives in _cache rather than in fields; the only per-instance state
    /// is the device list, the timer and the minimum moving speed.
    /// </summary>
    public class TripReportCheckServiceV2 : ITripReportCheckService
    {
        /// <summary>
        /// Used only by GetReportTypeFromSpeed: when a report carries the old-position flag, its
        /// speed must exceed this value, not merely be above zero, for it to count as moving.
        /// </summary>
        private const double MIN_SPEED_NO_GPS_MOVING_METERS_PER_HOUR = 10000;

        /// <summary>
        /// Devices whose cached ignition-off reports the timer rechecks each minute; filled only by
        /// AddDeviceId and copied before it is read.
        /// </summary>
        private List<int> _deviceIds;
        private ICache _cache;
        private ILoggerFactory _loggerFactory;
        private ILocationReportRepository _locationReportRepository;
        private IDeviceRepository _deviceRepository;
        private IControlCenterRepository _controlCenterRepository;
        private NLog.ILogger _logger;
        private IMQ _mq;
        private IConfiguration _configuration;
        private Timer _scheduledTask;

        /// <summary>
        /// Minutes that must pass since the last moving report's Generated_Utc before a non-moving
        /// report can close a trip, unless ignition is off.
        /// </summary>
        private const int DEFAULT_MIN_SINCE_LAST_MOVING = 5;
        /// <summary>
        /// Minimum minutes from start location to last location needed for a trip start, and for a
        /// trip report unless ignition is off.
        /// </summary>
        private const int DEFAULT_MIN_TRIP_DURATION = 3;
        /// <summary>
        /// Trip duration limit in minutes (10080 = 7 days); a trip at or above it is discarded
        /// instead of saved.
        /// </summary>
        private const int DEFAULT_MAX_TRIP_DURATION = 10080;
        /// <summary>
        /// Seconds (604800 = 7 days); a single stationary gap longer than this is not added to idle
        /// time.
        /// </summary>
        private const int MAX_IDLE_GAP_SECONDS = 604800;
        private const int MIN_IGNITION_OFF_ELAPSED_DURATION = 5; // 5 minutes since ignition OFF report
        /// <summary>
        /// Minutes after an ignition-off report's DateTime_Received during which the timer keeps
        /// trying to close the trip; after that the report is dropped.
        /// </summary>
        private const int MAX_IGNITION_OFF_ELAPSED_DURATION = 2;

        /// <summary>
        /// Speed threshold, default 1, separating moving from idle in start detection, idle time,
        /// speed averaging and trip closing; changed through setMinimumSpeedToConsiderMoving.
        /// </summary>
        private int _minimumSpeedToConsiderMoving = 1;

        public TripReportCheckServiceV2(IConfiguration configuration, ICache cache, ILoggerFactory loggerFactory, ILocationReportRepository locationReportRepository, IDeviceRepository deviceRepository, IControlCenterRepository controlCenterRepository, IMQ mq)
        {
            _configuration = configuration;
            _cache = cache;
            _loggerFactory = loggerFactory;
            _locationReportRepository = locationReportRepository;
            _deviceRepository = deviceRepository;
            _controlCenterRepository = controlCenterRepository;
            _mq = mq;
            _logger = _loggerFactory.getLogger(this);
            _deviceIds = new List<int>();
        }

        public void start()
        {
            // First run after 60 s, then every 60 s on a thread-pool thread, so ScheduledTask can
            // run at the same time as check calls on other threads.
            _scheduledTask = new Timer(ScheduledTask, null, 60000, 60000); // Run every minute (60 seconds)
        }

        public void stop()
        {
            // Null-conditional, so stop does nothing harmful before start or when called twice.
            _scheduledTask?.Dispose();
            _scheduledTask = null;
        }

        public void AddDeviceId(int deviceId)
        {
            // Repeated registrations do not add a device twice, so the timer scans each listed
            // device once per pass.
            if (!HasDeviceId(deviceId))
            {
                _deviceIds.Add(deviceId);
            }
        }

        public bool HasDeviceId(int deviceId)
        {
            var tmp = new List<int>(_deviceIds);
            var index = tmp.IndexOf(deviceId);
            return index != -1;
        }

        /// <summary>
        /// Returns the trip report created by this report, or null; a trip start created along the
        /// way is only published to the queue, not returned. The accumulators run before the trip
        /// checks because doCheckAndUpdateTripReport reads their cached totals, and all of them
        /// read last_location, which at this point still holds the previous report.
        /// </summary>
        public LocationReport check(Device device, LocationReport lr, DateTime currentDt)
        {
            // A null device or an invalid location returns before any cache update, so such
            // reports neither start trips nor become the last location.
            if (device == null)
            {
                return null;
            }

            if (!isValidLocation(lr))
            {
                return null;
            }

            LocationReport result = null;

            // Before a start location exists, the report can only become the start; accumulators
            // run only during a trip, so distance, idle and speeds count from the trip's first
            // report onward.
            if (HasStartLocation(device.ID) && lr != null)
            {
                doComputeDistanceFromLastLocationReport(lr);
                doComputeIdleTimeFromLastLocationReport(lr);
                doComputeTotalSpeed(lr);
                doCheckMaxSpeed(lr);
                doCheckIgnition(lr);

                // Only these report types can open or close a trip; other types still feed the
                // accumulators above. Type 6 gets through so an ignition-off report can close a
                // trip, while doCheckTripStart ignores it.
                if (lr.Type == 11 || lr.Type == 12 || lr.Type == 5 || lr.Type == 6 || lr.Type == 13)
                {
                    // The start is tried before the close, so a report that completes both emits
                    // the start first; closing a trip deletes trip_started_, which lets the next
                    // trip start again.
                    var tmpLr = doCheckTripStart(device, lr, currentDt);
                    if (_mq != null && tmpLr != null)
                    {
                        _mq.PublishMessage(device, tmpLr);
                    }

                    result = doCheckAndUpdateTripReport(device, lr, currentDt);
                    if (_mq != null && result != null)
                    {
                        _mq.PublishMessage(device, result);
                    }
                }
            }
            else
            {
                // Seeds start_location_ only when this report is moving at or above the minimum
                // speed; otherwise no trip state is created.
                doCheckStartLocation(lr);
            }

            if(lr != null)
            {
                // Runs last, so the current report becomes last_location only after distance, idle
                // and trip checks have compared against the previous one.
                doCheckLastReports(lr);
            }

            return result;
        }

        /// <summary>
        /// Classifies a speed as Moving, Stopped (a start location exists) or Parked (none).
        /// Example: old-position flag set, speed 12000 and a cached start gives Moving; the same
        /// with speed 8000 gives Stopped; flag clear and speed 5 gives Moving even without a start,
        /// since a valid position alone meets the first condition.
        /// </summary>
        public EReportType GetReportTypeFromSpeed(double? speed, LocationReport lr)
        {
            var mainReport = lr.MainReportCore;
            var nowIsGpsValid = !lr.IsOldPositionFlag;
            var nowHasStartLocation = HasStartLocation(lr.Device_ID);


            var stoppedAfterMoving = lr.IsOldPositionFlag && speed.HasValue && speed.Value > MIN_SPEED_NO_GPS_MOVING_METERS_PER_HOUR;
            var stoppedStillInGps = !lr.IsOldPositionFlag && speed.HasValue && speed.Value > 0;

            // A report with the old-position flag counts as moving only if a start location exists
            // and its speed exceeds MIN_SPEED_NO_GPS_MOVING_METERS_PER_HOUR; speed here is
            // compared with 0, not with _minimumSpeedToConsiderMoving.
            var isMoving = ( nowIsGpsValid || nowHasStartLocation ) && ( stoppedAfterMoving || stoppedStillInGps );

            if (isMoving)
            {
                return EReportType.Moving;
            }
            else if (HasStartLocation(lr.Device_ID))
            { 
                return EReportType.Stopped;
            }

            return EReportType.Parked;
        }

        /// <summary>
        /// Closes the cached trip: checks that the cached reports are usable and that the device
        /// has stopped long enough or ignition is off, builds a Type 1 report from the cached
        /// accumulators, saves it if its duration is in range, then clears the trip state. Called
        /// from check with the live report and from the timer with a cached ignition-off report and
        /// a computed event time.
        /// </summary>
        protected LocationReport doCheckAndUpdateTripReport(Device device, LocationReport lrNow, DateTime currentDt)
        {
            int deviceId = device.ID;

            var startLocation = _cache.Get<LocationReport>("start_location_" + deviceId);
            var lastLocation = _cache.Get<LocationReport>("last_location_" + deviceId);
            var lastMovingLocation = _cache.Get<LocationReport>("last_moving_location_" + deviceId);
            var lastParkedLocation = _cache.Get<LocationReport>("last_parked_location_" + deviceId);

            // There is no trip to close until a start, a last location and at least one Type 12
            // report have been cached.
            if (startLocation == null || lastLocation == null || lastMovingLocation == null)
            {
                return null;
            }

            // A cached report missing a timestamp is deleted so the next call does not stop on it
            // again; only that key is removed and the rest of the trip state stays.
            if (!startLocation.DateTime_Actual.HasValue || !startLocation.Generated_Utc.HasValue)
            {
                _cache.Delete("start_location_" + deviceId);
                return null;
            }

            if (!lastLocation.DateTime_Actual.HasValue || !lastLocation.Generated_Utc.HasValue)
            {
                _cache.Delete("last_location_" + deviceId);
                return null;
            }

            if (!lastMovingLocation.DateTime_Actual.HasValue || !lastMovingLocation.Generated_Utc.HasValue)
            {
                _cache.Delete("last_moving_location_" + deviceId);
                return null;
            }

            // The parked report is optional; only its DateTime_Actual is needed, to choose the
            // start coordinates below.
            if (lastParkedLocation != null)
            {
                if (!lastParkedLocation.DateTime_Actual.HasValue)
                {
                    _cache.Delete("last_parked_location_" + deviceId);
                    return null;
                }
            }

            if(lrNow != null)
            {
                var mainReport = lrNow.MainReportCore;
                // A report that is still moving, or has no main report, never closes a trip; a
                // report with no speed value is treated as stopped.
                if (mainReport == null || (mainReport.Speed.HasValue && mainReport.Speed >= _minimumSpeedToConsiderMoving))
                {
                    return null;
                }
            }

            // Time since the last Type 12 report, measured against currentDt. Example: last moving
            // at 10:00 and currentDt 10:03 gives 3 minutes, under the 5-minute limit, so the trip
            // stays open unless ignition is off.
            var idle = currentDt - lastMovingLocation.Generated_Utc.Value;
            LocationReport tripReport = null;
            var isIgnitionOff = this.isIgnitionOff(lrNow);

            if (idle.TotalMinutes < DEFAULT_MIN_SINCE_LAST_MOVING && !isIgnitionOff)
            {
                return null;
            }

            // When called from check, the duration runs from the start report to the previous
            // report, not to lrNow, because last_location has not yet been replaced.
            var start = startLocation.Generated_Utc.Value;
            var dur = lastLocation.Generated_Utc.Value - start;
            if (dur.TotalMinutes < DEFAULT_MIN_TRIP_DURATION && !isIgnitionOff)
            {
                return null;
            }

            tripReport = new LocationReport();
            var trip = new TripReport();

            var startDt = startLocation.DateTime_Actual.Value;
            var endDt = lastLocation.DateTime_Actual.Value;

            var startLrMain = startLocation.MainReportCore;
            var endLrMain = lastLocation.MainReportCore;

            // A Type 13 report older than the trip end replaces the start coordinates, while
            // Start_Time still comes from start_location_.
            if (lastParkedLocation != null && lastParkedLocation.MainReportCore != null)
            {
                if (lastParkedLocation.DateTime_Actual.HasValue && lastParkedLocation.DateTime_Actual < endDt)
                {
                    startLrMain = lastParkedLocation.MainReportCore;
                }
            }

            tripReport.Device_ID = deviceId;
            // Type 1 is the type written for trip reports here, Type 2 for trip starts; the
            // timestamps are those of the last location, so the report is dated at the trip's end.
            tripReport.Type = 1;
            tripReport.Generated_Utc = lastLocation.Generated_Utc;
            tripReport.DateTime_Actual = endDt;
            tripReport.DateTime_Received = DateTime.UtcNow;
            tripReport.IsOldPositionFlag = false;

            trip.Start_Time = startDt.ToString("HH:mm");
            trip.Start_Latitude = startLrMain.Latitude;
            trip.Start_Longitude = startLrMain.Longitude;
            trip.End_Latitude = endLrMain.Latitude;
            trip.End_Longitude = endLrMain.Longitude;
            trip.End_Time = endDt.ToString("HH:mm");

            // hh alone drops whole days, so trips of a day or more use dd\:hh\:mm. Example: 26 h 5
            // min gives 01:02:05, and 45 min gives 00:45.
            if (dur.TotalDays >= 1)
            {
                trip.Trip_Time = dur.ToString(@"dd\:hh\:mm");
            }
            else
            {
                trip.Trip_Time = dur.ToString(@"hh\:mm");
            }

            // Distance summed by doComputeDistanceFromLastLocationReport; values are stored with
            // ToString and read back with Convert, both using the current culture.
            var strTripDistance = _cache.GetString("last_distance_" + deviceId);
            float tripDistance = 0;
            if (!string.IsNullOrEmpty(strTripDistance))
            {
                tripDistance = Convert.ToSingle(strTripDistance);
            }
            trip.Trip_Distance = tripDistance;

            var strMaxSpeed = _cache.GetString("last_max_speed_" + deviceId);
            float maxSpeed = 0;
            if (!string.IsNullOrEmpty(strMaxSpeed))
            {
                maxSpeed = Convert.ToSingle(strMaxSpeed);
            }
            trip.Max_Speed = maxSpeed;

            // Update Idle time
            var strIdletimeSeconds = _cache.GetString("last_idle_time_seconds_" + deviceId); //in seconds
            // Idle_Time is left unset when no idle seconds were cached.
            if(!string.IsNullOrEmpty(strIdletimeSeconds))
            {
                var idleTimeInSeconds = Convert.ToDouble(strIdletimeSeconds);

                // Make sure idle time is not greater than trip duration
                if (idleTimeInSeconds > dur.TotalSeconds)
                {
                    idleTimeInSeconds = dur.TotalSeconds;
                }
                
                // Make sure idle time is not negative
                if (idleTimeInSeconds < 0)
                {
                    idleTimeInSeconds = 0;
                }

                // Example: 900 cached seconds on a 600-second trip are clamped to 600 and written
                // as 00:10.
                var idleTimeSpan = TimeSpan.FromSeconds(idleTimeInSeconds);
                if (idleTimeSpan.TotalDays >= 1)
                {
                    trip.Idle_Time = idleTimeSpan.ToString(@"dd\:hh\:mm");
                }
                else
                {
                    trip.Idle_Time = idleTimeSpan.ToString(@"hh\:mm");
                }
            }

            var strCachedTotalSpeed = _cache.GetString("last_total_speed_" + deviceId);
            var strCachedSpeedRecordCount = _cache.GetString("last_speed_record_count_" + deviceId);

            double avgSpeed = 0;

            // Avg_Speed is set only when both values are cached; a zero count leaves the average
            // at 0. Example: a total of 150 over 3 records gives 50. Only speeds at or above the
            // minimum were counted, so idle reports do not lower the average.
            if (!string.IsNullOrEmpty(strCachedTotalSpeed) && !string.IsNullOrEmpty(strCachedSpeedRecordCount))
            {
                var totalSpeed = Convert.ToDouble(strCachedTotalSpeed);
                var speedRecordCount = Convert.ToInt32(strCachedSpeedRecordCount);

                if(speedRecordCount > 0)
                {
                    avgSpeed = totalSpeed / speedRecordCount;
                }

                trip.Avg_Speed = Convert.ToSingle(Math.Round(avgSpeed, 0));
            }

            tripReport.TripReportCore = trip;

            // The earlier returns already ensure the duration is at least the minimum or ignition
            // is off, so only trips of 10080 minutes or more reach the else branch and are
            // dropped.
            var validEndTime = dur.TotalMinutes < DEFAULT_MAX_TRIP_DURATION;
            if (((dur.TotalMinutes >= DEFAULT_MIN_TRIP_DURATION && validEndTime) ||
                    (isIgnitionOff && validEndTime)))
            {
                tripReport.OtherInfo = "Info: Server Generated";
                _locationReportRepository.save(tripReport);
                _logger.Info(string.Format("Trip Report Generated: {0}", tripReport.ID));
            }
            else
            {
                _logger.Info(string.Format("Invalid Parameters for Trip Report Generation: start {0}, end {1}", startLocation.ID, lastLocation.ID));
                tripReport = null;
            }

            // Trip state is cleared whether or not a report was saved, so an over-long trip is
            // discarded rather than retried; last_location_ and last_received_ are kept, so later
            // measurements continue from the latest report.
            _cache.Delete("start_location_" + deviceId);
            _cache.Delete("last_parked_location_" + deviceId);
            _cache.Delete("last_moving_location_" + deviceId);
            _cache.Delete("last_distance_" + deviceId);
            _cache.Delete("last_idle_time_seconds_" + deviceId);
            _cache.Delete("last_max_speed_" + deviceId);
            _cache.Delete("last_total_speed_" + deviceId);
            _cache.Delete("last_speed_record_count_" + deviceId);
            _cache.Delete("trip_started_" + deviceId);
            _cache.Delete("last_ignition_off_location_" + deviceId);

            return tripReport;
        }

        /// <summary>
        /// Adds the distance from the cached last location to this report onto last_distance_, in
        /// the units GetDistanceTo returns. Reports not newer than the last location are skipped,
        /// so duplicates and late arrivals add nothing; if either Generated_Utc is null the lifted
        /// comparison is false and the distance is still added.
        /// </summary>
        protected void doComputeDistanceFromLastLocationReport(LocationReport lr)
        {
            if (lr == null || lr.MainReportCore == null)
            {
                return;
            }

            var deviceId = lr.Device_ID;
            var lastLocation = _cache.Get<LocationReport>("last_location_" + deviceId);
            if(lastLocation == null)
            {
                return;
            }

            if (lastLocation.Generated_Utc >= lr.Generated_Utc)
            {
                return;
            }

            var strDistance = _cache.GetString("last_distance_" + deviceId);
            double dist = 0;

            if (!string.IsNullOrEmpty(strDistance))
            {
                dist = Convert.ToDouble(strDistance);
            }

            var lrMain = lr.MainReportCore;
            var lastMain = lastLocation.MainReportCore;

            if (lrMain == null || lastMain == null)
            {
                return;
            }

            // Both coordinate pairs come from reports that passed isValidLocation, since within
            // this class only those reach doCheckLastReports and become last_location.
            var lat = Convert.ToDouble(lrMain.Latitude);
            var lng = Convert.ToDouble(lrMain.Longitude);

            var lastLat = Convert.ToDouble(lastMain.Latitude);
            var lastLng = Convert.ToDouble(lastMain.Longitude);

            var origin = new GeoCoordinate(lat, lng);
            var dest = new GeoCoordinate(lastLat, lastLng);

            var localDist = dest.GetDistanceTo(origin);
            dist += localDist;

            _cache.Cache("last_distance_" + deviceId, dist.ToString());
        }

        /// <summary>
        /// Adds the time since the previous report to last_idle_time_seconds_ when this report's
        /// speed is below the minimum, so the whole gap ending at a stationary report counts as
        /// idle. Example: previous report at 10:00:00 and this one at 10:02:30 with speed 0 adds
        /// 150 s. Reports without a speed value add nothing.
        /// </summary>
        protected void doComputeIdleTimeFromLastLocationReport(LocationReport lr)
        {
            if (lr == null)
            {
                return;
            }

            var deviceId = lr.Device_ID;
            var lastLocation = _cache.Get<LocationReport>("last_location_" + deviceId);

            if (lastLocation == null)
            {
                return;
            }

            // Requires both timestamps and strictly increasing time, so duplicate or late reports
            // cannot add idle time or negative gaps.
            if (!lastLocation.Generated_Utc.HasValue || !lr.Generated_Utc.HasValue || lastLocation.Generated_Utc >= lr.Generated_Utc)
            {
                return;
            }

            var strIdleTime = _cache.GetString("last_idle_time_seconds_" + deviceId);
            double idle = 0;

            if (!string.IsNullOrEmpty(strIdleTime))
            {
                idle = Convert.ToDouble(strIdleTime);
            }

            var lrMain = lr.MainReportCore;
            var lastMain = lastLocation.MainReportCore;

            if (lrMain == null || lastMain == null)
            {
                return;
            }

            if (lrMain.Speed.GetValueOrDefault() < _minimumSpeedToConsiderMoving && lrMain.Speed.HasValue)  // Truck idle
            { 
                var currendDidle = (lr.Generated_Utc.Value - lastLocation.Generated_Utc.Value).TotalSeconds;

                // A gap longer than 7 days is dropped whole rather than capped, and the cached
                // total stays unchanged.
                if(currendDidle > MAX_IDLE_GAP_SECONDS)
                {
                    return;
                }

                idle += currendDidle;
                _cache.Cache("last_idle_time_seconds_" + deviceId, idle.ToString());
            }
        }

        /// <summary>
        /// Keeps a running sum and count of speeds at or above the minimum for the trip's average.
        /// Example: speeds 40, 0 and 60 give a total of 100 and a count of 2, so the average is 50.
        /// </summary>
        protected void doComputeTotalSpeed(LocationReport lr)
        {
            if(lr == null || lr.MainReportCore == null)
            {
                return;
            }

            int deviceId = lr.Device_ID;
            var strLastTotalSpeed = _cache.GetString("last_total_speed_" + deviceId);
            double total = 0d;

            if (!string.IsNullOrEmpty(strLastTotalSpeed))
            {
                total = Convert.ToDouble(strLastTotalSpeed);
            }

            var strSpeedRecordCount = _cache.GetString("last_speed_record_count_" + deviceId);
            int r_count = 0;

            if (!string.IsNullOrEmpty(strSpeedRecordCount))
            {
                r_count = Convert.ToInt32(strSpeedRecordCount);
            }

            var lrMain = lr.MainReportCore;
            if (lrMain.Speed.HasValue && lrMain.Speed.Value >= _minimumSpeedToConsiderMoving)  // Exclude idle speeds (0 is idle)
            {
                total += lrMain.Speed.Value;
                r_count++;

                _cache.Cache("last_total_speed_" + deviceId, total.ToString());
                _cache.Cache("last_speed_record_count_" + deviceId, r_count.ToString());
            }
        }

        /// <summary>
        /// Keeps the highest speed seen in the trip; a missing speed counts as 0, and the cache is
        /// written only when the speed rises.
        /// </summary>
        protected void doCheckMaxSpeed(LocationReport lr)
        {
            if (lr == null || lr.MainReportCore == null)
            {
                return;
            }

            var deviceId = lr.Device_ID;
            var strMaxSpeed = _cache.GetString("last_max_speed_" + deviceId);
            double maxSpeed = 0;

            if(!string.IsNullOrEmpty(strMaxSpeed))
            {
                maxSpeed = Convert.ToDouble(strMaxSpeed);
            }

            var lrMain = lr.MainReportCore;
            var speed = lrMain.Speed.HasValue ? lrMain.Speed.Value : 0;

            if (speed > maxSpeed)
            {
                _cache.Cache("last_max_speed_" + deviceId, speed.ToString());
            }
        }

        /// <summary>
        /// Type 5 clears any pending ignition-off report; Type 6 stores the newest one, which the
        /// timer then uses to close the trip. The report is cached only when it has a Generated_Utc
        /// and is newer than the stored one.
        /// </summary>
        protected void doCheckIgnition(LocationReport lr)
        {
            if(lr == null || lr.MainReportCore == null)
            {
                return;
            }
            
            var isIgnitionOff = this.isIgnitionOff(lr);
            var isIgnitionOn = lr.Type == 5;

            if (!isIgnitionOff && !isIgnitionOn)
            {
                return;
            }

            if(isIgnitionOn)
            {
                _cache.Delete("last_ignition_off_location_" + lr.Device_ID);
                return;
            }
            
            var deviceId = lr.Device_ID;

            var lastIgnitionOff = _cache.Get<LocationReport>("last_ignition_off_location_" + lr.Device_ID);
            if (lr.Generated_Utc != null)
            {
                if (lastIgnitionOff == null || lastIgnitionOff.Generated_Utc < lr.Generated_Utc)
                {
                    _cache.Cache("last_ignition_off_location_" + lr.Device_ID, lr);
                }
            }
        }

        public bool HasStartLocation(int deviceId)
        {
            return _cache.HasKey("start_location_" + deviceId);
        }

        /// <summary>
        /// Caches this report as the start only if it is moving, not older than the cached last
        /// location, and no start exists yet, so the first qualifying report wins.
        /// </summary>
        protected void doCheckStartLocation(LocationReport lr)
        {
            if (lr == null || lr.MainReportCore == null)
            {
                return;
            }

            var mainReport = lr.MainReportCore;

            // The explicit zero check still excludes speed 0 when the minimum is set to 0 or
            // below.
            if (mainReport == null ||
                    !mainReport.Speed.HasValue ||
                    mainReport.Speed == 0 ||
                    mainReport.Speed.GetValueOrDefault() < _minimumSpeedToConsiderMoving)
            {
                return;
            }

            // A report older by DateTime_Actual than the last location is out of order and cannot
            // open a trip.
            if (_cache.HasKey("last_location_" + lr.Device_ID))
            {
                var cachedLastLocation = _cache.Get<LocationReport>("last_location_" + lr.Device_ID);
                if(cachedLastLocation.DateTime_Actual.HasValue && lr.DateTime_Actual.HasValue && cachedLastLocation.DateTime_Actual > lr.DateTime_Actual)
                {
                    return;
                }
            }

            _cache.CacheIfNotExist("start_location_" + lr.Device_ID, lr);
        }

        /// <summary>
        /// Keeps the newest report by Generated_Utc as the last location, and the newest Type 12
        /// and Type 13 reports as last moving and last parked; a report with no Generated_Utc
        /// updates none of them. last_received_ is overwritten on every call regardless of time
        /// order.
        /// </summary>
        protected void doCheckLastReports(LocationReport lr)
        {
            var lastLocation = _cache.Get<LocationReport>("last_location_" + lr.Device_ID);
            var lastMovingLocation = _cache.Get<LocationReport>("last_moving_location_" + lr.Device_ID);
            var lastParkedLocation = _cache.Get<LocationReport>("last_parked_location_" + lr.Device_ID);

            if (lr.Generated_Utc != null)
            {
                if (lastLocation == null || lastLocation.Generated_Utc < lr.Generated_Utc)
                {
                    _cache.Cache("last_location_" + lr.Device_ID, lr);
                }
            }

            if (lr.Generated_Utc != null)
            {
                if (lastMovingLocation == null || lastMovingLocation.Generated_Utc < lr.Generated_Utc)
                {
                    if (lr.Type == 12)
                    {
                        _cache.Cache("last_moving_location_" + lr.Device_ID, lr);
                    }
                }
            }

            if (lr.Generated_Utc != null)
            {
                if (lastParkedLocation == null || lastParkedLocation.Generated_Utc < lr.Generated_Utc)
                {
                    if (lr.Type == 13)
                    {
                        _cache.Cache("last_parked_location_" + lr.Device_ID, lr);
                    }
                }
            }

            _cache.Cache("last_received_" + lr.Device_ID, lr);
        }

        /// <summary>
        /// Allows one trip start per trip: returns false once trip_started_ is set, and only
        /// doCheckAndUpdateTripReport clears that flag when it closes the trip. Otherwise it
        /// applies the same cache checks as trip closing and requires at least 3 minutes from start
        /// to last location.
        /// </summary>
        private bool canGenerateTripStart(Device device, LocationReport lrNow, DateTime currentDt)
        {
            if (_cache.HasKey("trip_started_" + device.ID))
            {
                if (_cache.Get<bool>("trip_started_" + device.ID))
                {
                    return false;
                }
            }

            int deviceId = device.ID;

            var startLocation = _cache.Get<LocationReport>("start_location_" + deviceId);
            var lastLocation = _cache.Get<LocationReport>("last_location_" + deviceId);
            var lastMovingLocation = _cache.Get<LocationReport>("last_moving_location_" + deviceId);
            var lastParkedLocation = _cache.Get<LocationReport>("last_parked_location_" + deviceId);

            if (startLocation == null || lastLocation == null || lastMovingLocation == null)
            {
                return false;
            }

            if (!startLocation.DateTime_Actual.HasValue || !startLocation.Generated_Utc.HasValue)
            {
                _cache.Delete("start_location_" + deviceId);
                return false;
            }

            if (!lastLocation.DateTime_Actual.HasValue || !lastLocation.Generated_Utc.HasValue)
            {
                _cache.Delete("last_location_" + deviceId);
                return false;
            }

            if (!lastMovingLocation.DateTime_Actual.HasValue || !lastMovingLocation.Generated_Utc.HasValue)
            {
                _cache.Delete("last_moving_location_" + deviceId);
                return false;
            }

            if (lastParkedLocation != null)
            {
                if (!lastParkedLocation.DateTime_Actual.HasValue)
                {
                    _cache.Delete("last_parked_location_" + deviceId);
                    return false;
                }
            }

            // Example: start at 10:00 and last location at 10:02 gives 2 minutes, so no start yet;
            // once the last location reaches 10:03 the start is produced.
            var start = startLocation.Generated_Utc.Value;
            var dur = lastLocation.Generated_Utc.Value - start;
            if (dur.TotalMinutes < DEFAULT_MIN_TRIP_DURATION)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds and saves a Type 2 report dated at the last location but carrying the main-report
        /// fields of the start location, or of an earlier Type 13 report. Called only after
        /// canGenerateTripStart returned true, which checked that these keys exist and have
        /// timestamps.
        /// </summary>
        private LocationReport generateTripStart(int deviceId)
        {
            if (_cache.Get<bool>("trip_started_" + deviceId))
            {
                return null;
            }

            var startLocation = _cache.Get<LocationReport>("start_location_" + deviceId);
            var lastLocation = _cache.Get<LocationReport>("last_location_" + deviceId);
            var lastMovingLocation = _cache.Get<LocationReport>("last_moving_location_" + deviceId);
            var lastParkedLocation = _cache.Get<LocationReport>("last_parked_location_" + deviceId);

            var startReport = new LocationReport();
            var mainReport = new MainReport();

            var startDt = startLocation.DateTime_Actual.Value;
            var endDt = lastLocation.DateTime_Actual.Value;

            var startLrMain = startLocation.MainReportCore;
            var endLrMain = lastLocation.MainReportCore;

            if (lastParkedLocation != null && lastParkedLocation.MainReportCore != null)
            {
                if (lastParkedLocation.DateTime_Actual.HasValue && lastParkedLocation.DateTime_Actual < endDt)
                {
                    startLrMain = lastParkedLocation.MainReportCore;
                }
            }

            startReport.Device_ID = deviceId;
            startReport.Type = 2;
            startReport.Generated_Utc = lastLocation.Generated_Utc;
            startReport.DateTime_Actual = endDt;
            startReport.DateTime_Received = DateTime.UtcNow;
            startReport.IsOldPositionFlag = false;

            mainReport.Distance = startLrMain.Distance;
            mainReport.Bearing = startLrMain.Bearing;
            mainReport.Landmark = startLrMain.Landmark;
            mainReport.Latitude = startLrMain.Latitude;
            mainReport.Longitude = startLrMain.Longitude;
            mainReport.Speed = startLrMain.Speed;
            mainReport.Direction = startLrMain.Direction;
            mainReport.Force = startLrMain.Force;
            mainReport.Info_Details = startLrMain.Info_Details;
            mainReport.Generated_Utc = startLrMain.Generated_Utc;

            startReport.MainReportCore = mainReport;
            startReport.OtherInfo = "Info: Server Generated";
            // The flag is cached before the save, so if the save throws, doCheckTripStart logs the
            // error and no further start is tried for this trip.
            _cache.Cache("trip_started_" + deviceId, true);
            _locationReportRepository.save(startReport);

            _logger.Info(string.Format("Trip Start Generated: {0} Device ID {1}", startReport.ID, deviceId));

            return startReport;
        }

        /// <summary>
        /// Ignition-off reports (Type 6) never start a trip; any exception while building or saving
        /// the start is logged and null is returned, so trip closing in check still runs.
        /// </summary>
        private LocationReport doCheckTripStart(Device device, LocationReport lrNow, DateTime currentDt)
        {
            if (lrNow == null || lrNow.Type == 6)
            {
                return null;
            }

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
        /// Takes effect from the next report on; values already accumulated are not recomputed.
        /// </summary>
        public void setMinimumSpeedToConsiderMoving(int speed)
        {
            _minimumSpeedToConsiderMoving = speed;
        }

        /// <summary>
        /// Exceptions are caught here because one escaping a Timer callback is unhandled on a
        /// thread-pool thread; a failure on one device ends the current pass, and the next tick
        /// starts over.
        /// </summary>
        private void ScheduledTask(object state)
        {
            try
            {
                // Check for ignition off timeout
                checkIgnitionOffTimeout();
            }
            catch (Exception ex)
            {
                _logger.Error("Scheduled task error: " + ex.Message);
            }
        }

        /// <summary>
        /// For each registered device, tries to close the trip from its cached ignition-off report,
        /// which skips the idle and minimum-duration gates because that report is Type 6. The list
        /// is copied first so AddDeviceId calls during the loop do not disturb the enumeration.
        /// </summary>
        private void checkIgnitionOffTimeout()
        {
            var deviceIdsCopy = new List<int>(_deviceIds);

            foreach (var deviceId in deviceIdsCopy)
            {
                var device = _deviceRepository.get(deviceId);
                var lastIgnitionOff = _cache.Get<LocationReport>("last_ignition_off_location_" + deviceId);

                if (lastIgnitionOff != null)
                {
                    // Measured from DateTime_Received against the server clock; a report without
                    // that value throws, and ScheduledTask catches the exception.
                    var timeSinceIgnitionOff = DateTime.UtcNow - lastIgnitionOff.DateTime_Received.Value;

                    // Drop the ignition OFF report once it is older than the allowed time
                    if (timeSinceIgnitionOff.TotalMinutes > MAX_IGNITION_OFF_ELAPSED_DURATION)
                    {
                        _cache.Delete("last_ignition_off_location_" + deviceId);
                        continue;
                    }

                    // The event time is the report's Generated_Utc moved forward by the time since
                    // it was received. Example: generated at 10:00, received at 10:00:30, now
                    // 10:01:30 gives 1 minute, so eventUtc is 10:01.
                    var eventUtc = lastIgnitionOff.Generated_Utc.Value;
                    eventUtc = eventUtc.AddMinutes(timeSinceIgnitionOff.TotalMinutes);
                    // lastIgnitionOff stays cached when no trip is produced, so later ticks retry
                    // until it is older than MAX_IGNITION_OFF_ELAPSED_DURATION; a produced trip
                    // deletes it.
                    var tripReport = doCheckAndUpdateTripReport(device, lastIgnitionOff, eventUtc);
                    if (_mq != null && tripReport != null)
                    {
                        _mq.PublishMessage(device, tripReport);
                    }
                }
            }
        }

        /// <summary>
        /// Rejects null or deleted reports, a missing main report, coordinates that do not parse as
        /// numbers in the current culture, and the exact point 0,0.
        /// </summary>
        private bool isValidLocation(LocationReport lr)
        {
            if (lr == null || (lr.DeleteFlag.HasValue && lr.DeleteFlag.Value))
            {
                return false;
            }

            var mainReport = lr.MainReportCore;
            if (mainReport == null)
            {
                return false;
            }

            double latD = 0, lngD = 0;

            if (!double.TryParse(mainReport.Latitude, out latD))
            {
                return false;
            }

            if (!double.TryParse(mainReport.Longitude, out lngD))
            {
                return false;
            }

            if (latD == 0 && lngD == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Type 6 is the only report type treated as ignition off.
        /// </summary>
        private bool isIgnitionOff(LocationReport lr)
        {
            return lr.Type == 6;
        }
    }

}
