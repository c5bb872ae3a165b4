/*
 * Keeps per-device trip statistics in a key-value cache and turns them into server-generated trip
 * reports. Each incoming location report is folded into running totals (distance, idle seconds,
 * summed speed and record count, maximum speed), all stored as strings under keys formed from a
 * prefix plus the device ID. Cached copies of the start, last, last moving and last parked reports
 * sit beside those totals. doCheckAndUpdateTripReport reads this state once the device is parked
 * or silent for 15 minutes, saves a trip row through CoreContext if it passes a length and
 * distance filter, and then clears the running totals. Connection-status and message-queue helpers
 * forward events to optional collaborators.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using NLog;
using Microsoft.Extensions.Configuration;
using System.Net.Sockets;
using System.Text;
using QuariVan.EF;
using QuariVan.EFCache;
using System.Net.Mail;
using System.Net.Mime;
using static QuariVan.EF.TripReport;
using System.Text.Json;
using System.Threading.Channels;

namespace QuariVan
{
    public class TMService
    {
        private const int MAX_IDLE_GAP_SECONDS = 604800; // 7 days (used to prevent huge idle time due to long communication gaps)

        /// <summary>
        /// Per-device running state lives only here, under keys such as "last_distance_" + device
        /// ID, so every compute method below shares it through these string keys.
        /// </summary>
        protected ICache _localCache;
        protected NLog.ILogger _logger;
        protected IConfiguration _config;
        protected IMQ _mq;
        /// <summary>
        /// Optional; each connection-status helper returns without doing anything while this is
        /// null.
        /// </summary>
        protected IPublishConnectionStatus _publishConnectionStatus;

        /// <summary>
        /// Only the configuration is taken here; cache, logger and MQ come through the setters and
        /// must be set before any compute method runs, since those methods call _localCache and
        /// _logger directly.
        /// </summary>
        public TMService(IConfiguration config){
           _config = config;
        }

        /// <summary>
        /// Shaped as an event handler: args must be the disconnected client itself, and any other
        /// object is ignored.
        /// </summary>
        protected void onClientDisconnectedPublishStatus(object sender, object args)
        {
            ITMClient cl = args as ITMClient;
            if (cl == null || _publishConnectionStatus == null) return;

            _publishConnectionStatus.Disconnected(cl.RemoteEndPoint, null);
        }

        protected void publishConnected(ITMClient client, Device device)
        {
            if (_publishConnectionStatus == null || client == null) return;

            _publishConnectionStatus.Connected(client.RemoteEndPoint, device, null);
        }

        protected void publishDisconnectAll()
        {
            if (_publishConnectionStatus != null)
                _publishConnectionStatus.DisconnectAll(null);
        }

        #region Setters
        public void setCache(ICache cache){
             _localCache = cache;
        }

        public void setLogger(NLog.ILogger logger) {
            _logger = logger;
        }

        public void setMQ(IMQ mq)
        {
            _mq = mq;
        }
        #endregion Setters

        /// <summary>
        /// Adds the distance between the cached last report's position and lr's position to the
        /// device's running distance total. Nothing is added when no last report is cached, when lr
        /// is not newer than it, or when either main record is missing.
        /// </summary>
        protected void doComputeDistanceFromLastLocationReport(QuariVan.EF.LocationReport lr)
        {
            int deviceId = lr.Device_ID;
            QuariVan.EF.LocationReport lastLr = _localCache.Get<QuariVan.EF.LocationReport>("last_location_" + deviceId.ToString()); // Last registered LR before current report
            if (lr == null || lastLr == null) return; // no registered last LR so far

            // Skip if current report is older than last
            if (lastLr.DateTime_Actual >= lr.DateTime_Actual) return;

            string distanceKey = "last_distance_" + deviceId.ToString();
            string oldLastDistance = _localCache.GetString(distanceKey);
            double lastDistance = 0;

            if (!String.IsNullOrEmpty(oldLastDistance))
            {
                // The total is kept as a string, so each call parses it and writes it back; e.g. a
                // stored "1200.5" plus a step of 300 is written back as "1500.5".
                lastDistance = Convert.ToDouble(oldLastDistance);
            }

            // lastLrMainRecord holds lr's position and currLrMainRecord the cached report's;
            // distance does not depend on direction, so the sum is the same either way round.
            QuariVan.EF.MainReport lastLrMainRecord = lr.MainReportCore;
            QuariVan.EF.MainReport currLrMainRecord = lastLr.MainReportCore;

            if (lastLrMainRecord == null || currLrMainRecord == null)
                return;

            double latNow = Convert.ToDouble(lastLrMainRecord.Latitude);
            double lngNow = Convert.ToDouble(lastLrMainRecord.Longitude);
            double vLatPrev = Convert.ToDouble(currLrMainRecord.Latitude);
            double vLngPrev = Convert.ToDouble(currLrMainRecord.Longitude);

            GeoCoordinate currentLocation = new GeoCoordinate(latNow, lngNow);
            double distanceTakenSincePrev = new GeoCoordinate(vLatPrev, vLngPrev).GetDistanceTo(currentLocation);
            lastDistance += distanceTakenSincePrev;

            _localCache.Cache("last_distance_" + deviceId.ToString(), lastDistance.ToString());
        }

        /// <summary>
        /// Adds the time since the cached last report to the running idle total, but only when lr's
        /// own speed is below 100 and both reports carry DateTime_Actual. For example, reports at
        /// 10:00:00 and 10:04:30 with speed 40 add 270 seconds.
        /// </summary>
        protected void doComputeIdleTimeFromLastLocationReport(QuariVan.EF.LocationReport lr)
        {
            int deviceId = lr.Device_ID;
            QuariVan.EF.LocationReport lastLr = _localCache.Get<QuariVan.EF.LocationReport>("last_location_" + deviceId.ToString()); // Last registered LR before current report
            if (lr == null || lastLr == null) return; // no registered last LR so far

            // Skip if current report is older than last
            if (lastLr.DateTime_Actual >= lr.DateTime_Actual) return;

            string idleKey = "last_idle_time_seconds_" + deviceId.ToString();
            string oldLastIdleTimeSeconds = _localCache.GetString(idleKey);
            double lastIdleTimeSeconds = 0;

            if (!String.IsNullOrEmpty(oldLastIdleTimeSeconds))
            {
                lastIdleTimeSeconds = Convert.ToDouble(oldLastIdleTimeSeconds);
            }

            QuariVan.EF.MainReport lastLrMainRecord = lr.MainReportCore;
            QuariVan.EF.MainReport currLrMainRecord = lastLr.MainReportCore;

            if (lastLrMainRecord == null || currLrMainRecord == null)
                return;

            // Check if LR indicates tracker is idle (known speed below threshold)
            if (lastLrMainRecord.Speed < 100 && lr.DateTime_Actual.HasValue && lastLr.DateTime_Actual.HasValue) // 100? - arbitrary speed value, assumed to indicate device is moving
            {
                // Always positive here, because lr was already checked to be newer than lastLr.
                double diffInSeconds = (lr.DateTime_Actual.Value - lastLr.DateTime_Actual.Value).TotalSeconds;

                // Filter abnormal time gap (communication delay?)
                if (diffInSeconds > MAX_IDLE_GAP_SECONDS)
                {
                    // A gap over MAX_IDLE_GAP_SECONDS adds nothing at all rather than being
                    // capped, so the stored total stays as it was.
                    return;
                }
                lastIdleTimeSeconds += diffInSeconds;

                _localCache.Cache("last_idle_time_seconds_" + deviceId.ToString(), lastIdleTimeSeconds.ToString());
            }
        }

        /// <summary>
        /// Sums the speeds of reports at or above 100 and counts them, so
        /// doCheckAndUpdateTripReport can take total divided by count as the average. For example,
        /// speeds 120 and 150 give total 270, count 2, average 135; reports below 100 or without a
        /// speed leave both values unchanged.
        /// </summary>
        protected void doComputeTotalSpeed(QuariVan.EF.LocationReport lr)
        {
            int deviceId = lr.Device_ID;
            string currTotalSpeedKey = "last_total_speed_" + deviceId.ToString();
            string oldTotalSpeedStr = _localCache.GetString(currTotalSpeedKey);
            double oldTotalSpeed = 0;

            if (!String.IsNullOrEmpty(oldTotalSpeedStr))
            {
                oldTotalSpeed = Convert.ToDouble(oldTotalSpeedStr);
            }

            string speedRecordCountKey = "last_speed_record_count_" + deviceId.ToString();
            string oldSpeedCountStr = _localCache.GetString(speedRecordCountKey);
            int oldSpeedRecordCount = 0;

            if (!String.IsNullOrEmpty(oldTotalSpeedStr))
            {
                oldSpeedRecordCount = Convert.ToInt32(oldSpeedCountStr);
            }

            QuariVan.EF.MainReport currLrMainRecord = lr.MainReportCore;
            if ((currLrMainRecord.Speed ?? 0) >= 100) // 100? - arbitrary speed value, assumed to indicate device is moving at acceptable speed
            {
                oldTotalSpeed += currLrMainRecord.Speed ?? 0;
                oldSpeedRecordCount++;
                // Total and count are written together so that they always describe the same set
                // of reports.
                _localCache.Cache(currTotalSpeedKey, oldTotalSpeed.ToString());
                _localCache.Cache(speedRecordCountKey, oldSpeedRecordCount.ToString());
            }
        }

        /// <summary>
        /// Keeps the highest speed seen since the totals were last cleared; e.g. stored 80 and a
        /// report of 95 stores 95, while a later 60 leaves 95. A missing speed counts as 0, so it
        /// can never lower the stored value.
        /// </summary>
        protected void doCheckMaxSpeed(QuariVan.EF.LocationReport lr)
        {
            int deviceId = lr.Device_ID;
            string currTotalSpeedKey = "last_max_speed_" + deviceId.ToString();
            string oldMaxSpeed = _localCache.GetString(currTotalSpeedKey);
            double lastMaxSpeed = 0;

            if (!String.IsNullOrEmpty(oldMaxSpeed))
            {
                lastMaxSpeed = Convert.ToDouble(oldMaxSpeed);
            }

            QuariVan.EF.MainReport currLrMainRecord = lr.MainReportCore;
            double newMaxSpeed = (currLrMainRecord.Speed.HasValue) ? currLrMainRecord.Speed.Value : 0;

            if (newMaxSpeed > lastMaxSpeed)
            {
                _localCache.Cache(currTotalSpeedKey, newMaxSpeed.ToString());
            }
        }

        /// <summary>
        /// Closes the current trip if one is open and the device has stopped, returning the saved
        /// report or null. A trip counts as open only while start, last and last moving reports are
        /// all cached. A cached report lacking DateTime_Actual has its key deleted and the call
        /// returns null, so later reports rebuild that entry. A null lrNow skips the parked check,
        /// so the call can run with only currentDt.
        /// </summary>
        protected QuariVan.EF.LocationReport doCheckAndUpdateTripReport(QuariVan.EF.Device device, QuariVan.EF.LocationReport lrNow, DateTime currentDt)
        {
            int deviceId = device.ID;
            QuariVan.EF.LocationReport startLr = _localCache.Get<QuariVan.EF.LocationReport>("start_location_" + deviceId.ToString()); // Last registered LR - start of new trip report
            QuariVan.EF.LocationReport lastLr = _localCache.Get<QuariVan.EF.LocationReport>("last_location_" + deviceId.ToString()); // Last registered LR before current report
            QuariVan.EF.LocationReport lastMovingLr = _localCache.Get<QuariVan.EF.LocationReport>("last_moving_location_" + deviceId.ToString()); // Last registered moving LR before current report
            QuariVan.EF.LocationReport lastParkedLr = _localCache.Get<QuariVan.EF.LocationReport>("last_parked_location_" + deviceId.ToString()); // Last registered parked LR before current report

            // Presence of these objects indicate an existing trip (i.e. device was previously moving)
            if (startLr == null || lastLr == null || lastMovingLr == null) return null; // no registered last LR so far
            if (startLr.DateTime_Actual == null) {
                // Something must have went very wrong!
                _localCache.Delete("start_location_" + deviceId.ToString());
                return null;
            }
            if (lastLr.DateTime_Actual == null)
            {
                // Something must have went very wrong!
                _localCache.Delete("last_location_" + deviceId.ToString());
                return null;
            }
            if (lastMovingLr.DateTime_Actual == null)
            {
                // Something must have went very wrong!
                _localCache.Delete("last_moving_location_" + deviceId.ToString());
                return null;
            }
            if (lastParkedLr != null && lastParkedLr.DateTime_Actual == null)
            {
                // Something must have went very wrong!
                _localCache.Delete("last_parked_location_" + deviceId.ToString());
                return null;
            }

            // 1. Check current report is parked
            if (lrNow != null)
            {
                // Check current report should indicate tracker is parked
                QuariVan.EF.MainReport lastLrMainRecord = lrNow.MainReportCore;
                // A current report with no main record, or with any speed above 0, means the
                // device is still moving, so no trip is closed.
                if (lastLrMainRecord == null || (lastLrMainRecord.Speed ?? 0) > 0)
                {
                    return null;
                }
            }

            // 2. Check current last moving lr over 15 minutes earlier (for cases where device moving then suddenly sleep mode (no moving - or moving <= 0 speed))
            TimeSpan timeGapSinceLastMoving = currentDt - lastMovingLr.DateTime_Received.Value;
            // Stays null on every early return, which is what callers receive when no trip was
            // generated.
            QuariVan.EF.LocationReport newlyGeneratedLr = null;
            // Measured from when the last moving report was received, not from its device time;
            // e.g. received 09:50 with currentDt 10:04 is 14 minutes and returns null.
            if (timeGapSinceLastMoving.TotalMinutes < 15)
            {
                return null;
            }

            // At this point of time: the vehicle may be simply "un-parked" or switched ON/OFF

            using (CoreContext db = new CoreContext()) {
                newlyGeneratedLr = new QuariVan.EF.LocationReport();
                QuariVan.EF.TripReport newTrip = new QuariVan.EF.TripReport();
                // Start time comes from startLr, while end time and end position come from lastLr.
                DateTime startTime = startLr.DateTime_Actual.Value;
                DateTime endTime = lastLr.DateTime_Actual.Value;

                QuariVan.EF.MainReport startMain = startLr.MainReportCore;
                QuariVan.EF.MainReport endMain = lastLr.MainReportCore;

                // The start position is replaced by the last parked report's position when that
                // report is earlier than the trip end; Start_Time still comes from startLr.
                if (lastParkedLr != null && lastParkedLr.MainReportCore != null && lastParkedLr.DateTime_Actual < endTime) {
                    startMain = lastParkedLr.MainReportCore;
                }

                // Prepare Trip Report Core
                newlyGeneratedLr.Device_ID = deviceId;
                newlyGeneratedLr.Type = 1; // trip report
                // Generated_Utc is copied from the last real report, while DateTime_Received marks
                // when the server created this one.
                newlyGeneratedLr.Generated_Utc = lastLr.Generated_Utc;
                newlyGeneratedLr.DateTime_Actual = endTime;
                newlyGeneratedLr.DateTime_Received = DateTime.UtcNow;
                newlyGeneratedLr.IsOldPositionFlag = false;

                // Prepare Trip Report
                newTrip.Start_Time = startTime.ToString("HH:mm");
                newTrip.Start_Latitude = startMain.Latitude;
                newTrip.Start_Longitude = startMain.Longitude;
                newTrip.End_Latitude = endMain.Latitude;
                newTrip.End_Longitude = endMain.Longitude;
                newTrip.End_Time = endTime.ToString("HH:mm");
                newTrip.Generated_Utc = newlyGeneratedLr.Generated_Utc;

                // Compute Trip Time Lth
                TimeSpan tripTimeLth = endTime - startTime;
                // The "hh\\:mm" format drops whole days, hence the split; e.g. 1 day 2 h 5 min
                // gives "01:02:05", and 1 h 15 min gives "01:15".
                if (tripTimeLth.TotalDays >= 1) {
                    newTrip.Trip_Time = tripTimeLth.ToString("dd\\:hh\\:mm");
                }else{
                    newTrip.Trip_Time = tripTimeLth.ToString("hh\\:mm");
                }

                // Compute Trip Distance
                string oldLastDistance = _localCache.GetString("last_distance_" + deviceId.ToString());
                float lastDistance = 0;

                if (!String.IsNullOrEmpty(oldLastDistance))
                {
                    // With no cached distance this stays 0, which then fails the distance filter
                    // below.
                    lastDistance = Convert.ToSingle(oldLastDistance);
                }

                newTrip.Trip_Distance = lastDistance;

                // Compute Max Speed
                string oldMaxSpeed = _localCache.GetString("last_max_speed_" + deviceId.ToString());
                float lastMaxSpeed = 0;

                if (!String.IsNullOrEmpty(oldMaxSpeed))
                {
                    lastMaxSpeed = Convert.ToSingle(oldMaxSpeed);
                }

                newTrip.Max_Speed = lastMaxSpeed;

                // Compute Idle Time
                string oldLastIdleTimeSeconds = _localCache.GetString("last_idle_time_seconds_" + deviceId.ToString());
                // Idle_Time is left unset when no idle total was cached for this trip.
                if (!String.IsNullOrEmpty(oldLastIdleTimeSeconds))
                {
                    double lastIdleTimeSeconds = Convert.ToDouble(oldLastIdleTimeSeconds);
                    // Idle time is clamped to 0 and the trip length; e.g. 5000 idle seconds on a
                    // 4500-second trip becomes 4500, shown as "01:15".
                    if (lastIdleTimeSeconds > tripTimeLth.TotalSeconds)
                    {
                        lastIdleTimeSeconds = tripTimeLth.TotalSeconds;
                    }
                    if (lastIdleTimeSeconds < 0)
                    {
                        lastIdleTimeSeconds = 0;
                    }
                    TimeSpan tripIdleTimeLth = TimeSpan.FromSeconds(lastIdleTimeSeconds);
                    if (tripIdleTimeLth.TotalDays >= 1)
                    {
                        newTrip.Idle_Time = tripIdleTimeLth.ToString("dd\\:hh\\:mm");
                    }
                    else
                    {
                        newTrip.Idle_Time = tripIdleTimeLth.ToString("hh\\:mm");
                    }
                }

                // Compute Ave Speed
                string oldTotalSpeedStr = _localCache.GetString("last_total_speed_" + deviceId.ToString());
                string oldSpeedCountStr = _localCache.GetString("last_speed_record_count_" + deviceId.ToString());
                double newAvgSpeed = 0;

                // Avg_Speed is set only when both total and count are cached; a count of 0 gives
                // 0. For example, total 650 over 5 records gives 130, rounded to a whole number.
                if (!String.IsNullOrEmpty(oldTotalSpeedStr) && !String.IsNullOrEmpty(oldSpeedCountStr))
                {
                    double oldTotalSpeed = Convert.ToDouble(oldTotalSpeedStr);
                    int oldSpeedRecordCount = Convert.ToInt32(oldSpeedCountStr);

                    if (oldSpeedRecordCount > 0)
                    {
                        newAvgSpeed = oldTotalSpeed / oldSpeedRecordCount;
                    }
                    newTrip.Avg_Speed = Convert.ToSingle(Math.Round(newAvgSpeed, 0));
                }

                newlyGeneratedLr.TripReportCore = newTrip;

                // filter
                if(tripTimeLth.TotalMinutes >= 2 && lastDistance > 25)
                {
                    // Only trips lasting at least 2 minutes with a running distance over 25 are
                    // saved; e.g. 1 min 50 s, or a distance of exactly 25, is logged as invalid
                    // and discarded.
                    newlyGeneratedLr.OtherInfo = "Server Generated";
                    db.Add(newlyGeneratedLr);

                    db.SaveChanges();

                    // ID is read after SaveChanges so the logged value is the key the database
                    // assigned.
                    _logger.Info(String.Format("Trip Report Generated: {0}", newlyGeneratedLr.ID ));
                }
                else
                {
                    _logger.Info(String.Format("Invalid Parameters for Trip Report Generation: start {0}, end {1}", startLr.ID, lastLr.ID));
                    // Discarded trips return null, so callers see the same result as when no trip
                    // was due.
                    newlyGeneratedLr = null;
                }

                // Since the vehicle restarted/unparked - we can delete all these, will start from scratch in the next LR:
                _localCache.Delete("start_location_" + deviceId.ToString());
                // These deletions run whether or not the trip was saved. last_location_ and
                // last_moving_location_ are kept, so the next trip still has a previous report to
                // compare against. Removing start_location_ lets doCheckStartLocation record a new
                // start.
                _localCache.Delete("last_parked_location_" + deviceId.ToString());
                _localCache.Delete("last_distance_" + deviceId.ToString());
                _localCache.Delete("last_idle_time_seconds_" + deviceId.ToString());
                _localCache.Delete("last_max_speed_" + deviceId.ToString());
                _localCache.Delete("last_total_speed_" + deviceId.ToString());
                _localCache.Delete("last_speed_record_count_" + deviceId.ToString());
            
            }

            return newlyGeneratedLr;
        }

        /// <summary>
        /// True while a trip is open, that is after doCheckStartLocation cached a start and before
        /// doCheckAndUpdateTripReport deleted it.
        /// </summary>
        protected bool hasStartLocation(int deviceId)
        {
            string startLrKey = "start_location_" + deviceId.ToString();
            return _localCache.HasKey(startLrKey);
        }

        // If received a parked report which has velocity, it is considered as start of the trip
        protected void doCheckStartLocation(QuariVan.EF.LocationReport lr)
        {
            QuariVan.EF.MainReport car = lr.MainReportCore;
            // Reports without a speed, or with speed 0, never open a trip.
            if (car.Speed == null || car.Speed == 0) return;

            // Skip if current report is older than last
            if (_localCache.HasKey("last_location_" + lr.Device_ID.ToString()))
            {
                // A report older than the cached last report is ignored, so a late-arriving moving
                // report cannot become the start of the current trip.
                QuariVan.EF.LocationReport lastLr = _localCache.Get<QuariVan.EF.LocationReport>("last_location_" + lr.Device_ID.ToString()); // Last registered LR before current report
                if (lastLr.DateTime_Actual != null && lr.DateTime_Actual != null && lastLr.DateTime_Actual > lr.DateTime_Actual)
                    return;
            }

            // Stored through CacheIfNotExist, so while a trip is open the existing start is left
            // in place.
            _localCache.CacheIfNotExist<QuariVan.EF.LocationReport>("start_location_" + lr.Device_ID.ToString(), lr);
        }

        /// <summary>
        /// Refreshes the cached last, last moving and last parked reports, each only from a report
        /// that has DateTime_Actual and is newer than the cached one. Only PeriodicReport types
        /// become the last moving report, and only Parked types become the last parked report.
        /// </summary>
        protected void doCheckLastReports(QuariVan.EF.LocationReport lr)
        {
            QuariVan.EF.LocationReport lastLr = _localCache.Get<QuariVan.EF.LocationReport>("last_location_" + lr.Device_ID.ToString());
            QuariVan.EF.LocationReport lastMovingLr = _localCache.Get<QuariVan.EF.LocationReport>("last_moving_location_" + lr.Device_ID.ToString());
            QuariVan.EF.LocationReport lastParkedLr = _localCache.Get<QuariVan.EF.LocationReport>("last_parked_location_" + lr.Device_ID.ToString());

            if (lr.DateTime_Actual != null)
            {
                // Do not store if outdated
                if (lastLr == null || lastLr.DateTime_Actual < lr.DateTime_Actual)
                {
                    _localCache.Cache<QuariVan.EF.LocationReport>("last_location_" + lr.Device_ID.ToString(), lr);
                }
            }

            if (lr.DateTime_Actual != null)
            {
                // Do not store if outdated
                if (lastMovingLr == null || lastMovingLr.DateTime_Actual < lr.DateTime_Actual)
                {
                    if (lr.Type == (int)TMDeviceReportType.PeriodicReport)
                    {
                        _localCache.Cache<QuariVan.EF.LocationReport>("last_moving_location_" + lr.Device_ID.ToString(), lr);
                    }
                }
            }

            if (lr.DateTime_Actual != null)
            {
                // Do not store if outdated
                if (lastParkedLr == null || lastParkedLr.DateTime_Actual < lr.DateTime_Actual)
                {
                    if (lr.Type == (int)TMDeviceReportType.Parked)
                    {
                        _localCache.Cache<QuariVan.EF.LocationReport>("last_parked_location_" + lr.Device_ID.ToString(), lr);
                    }
                }
            }

            // last received report:
            _localCache.Cache<QuariVan.EF.LocationReport>("last_received_" + lr.Device_ID.ToString(), lr);
        }

        /// <summary>
        /// Publishes each non-null report to the message queue in list order, skipping nulls.
        /// </summary>
        protected virtual void publishLocationReports(QuariVan.EF.Device device, List<QuariVan.EF.LocationReport> lrs)
        {
            foreach (QuariVan.EF.LocationReport lrr in lrs)
            {
                if (lrr != null)
                {
                    _mq.PublishMessage(device, lrr);
                }
            }
        }

        protected virtual void publishOutboundCommand(Device device, OutboundSMS command)
        {
            // Without a message queue the command is silently dropped.
            if (_mq == null)
                return;

            _mq.PublishMessage(device, command);
        }
    }
}
