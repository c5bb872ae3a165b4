/*
 * Builds per-device trip reports from a stream of location reports, keeping all running state in
 * the shared cache under keys suffixed with the device ID. doCheckStartLocation and
 * doCheckLastReports record the start, latest, latest-moving and latest-parked reports. The
 * distance, idle-time, speed-total and max-speed methods add to running values in the cache.
 * doCheckAndUpdateTripReport reads all of these, saves a trip once the device has stopped moving,
 * and then clears the per-trip values. The distance and idle methods compare the new report with
 * the cached last_location, so they add nothing if doCheckLastReports has already stored that same
 * report.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using NLog;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
namespace QuariVan
{
	public class TMService
	{
		/// <summary>
		/// Seven days in seconds (604800); a gap between two reports longer than this adds no idle
		/// time.
		/// </summary>
		const int MAX_IDLE_GAP_SECONDS = 3600 * 24 * 7;
		protected QuariVan.EFCache.ICache _localCache;
		protected NLog.ILogger _logger;
		protected IConfiguration _config;
		protected IMQ _mq;
		protected IPublishConnectionStatus _publishConnectionStatus;
		public TMService(IConfiguration config)
		{
			_config = config;
		}
		/// <summary>
		/// Event handler: anything in args that is not an ITMClient is ignored, as is every call
		/// while no status publisher is set.
		/// </summary>
		protected void onClientDisconnectedPublishStatus(object sender, object args)
		{
			ITMClient client = args as ITMClient;
			if (client == null || _publishConnectionStatus == null)
				return;
			_publishConnectionStatus.Disconnected(client.RemoteEndPoint);
		}
		protected void publishConnected(ITMClient client, EF.Device device)
		{
			if (_publishConnectionStatus == null || client == null)
				return;
			_publishConnectionStatus.Connected(client.RemoteEndPoint, device);
		}
		protected void publishDisconnectAll()
		{
			if (_publishConnectionStatus != null)
				_publishConnectionStatus.DisconnectAll();
		}
		/// <summary>
		/// The cache methods below all dereference _localCache, so a cache must be set before any
		/// of them runs.
		/// </summary>
		public void setCache(QuariVan.EFCache.ICache cache)
		{
			_localCache = cache;
		}
		public void setLogger(NLog.ILogger logger)
		{
			_logger = logger;
		}
		public void setMQ(IMQ mq)
		{
			_mq = mq;
		}
		/// <summary>
		/// Adds the distance between the cached last report and this one to last_distance, in
		/// metres as GetDistanceTo returns them; e.g. a stored "1200.5" plus a 300 m step is stored
		/// as "1500.5".
		/// </summary>
		protected void doComputeDistanceFromLastLocationReport(EF.LocationReport lr)
		{
			int deviceId = lr.Device_ID;
			EF.LocationReport last0 = _localCache.Get<EF.LocationReport>($"last_location_{deviceId}");
			if (lr == null || last0 == null)
				return;
			// A report that is not newer than the cached one adds nothing, so replayed or
			// out-of-order reports do not count twice.
			if (last0.DateTime_Actual >= lr.DateTime_Actual)
				return;
			string dist = _localCache.GetString($"last_distance_{deviceId}");
			double dd = 0;
			if (!string.IsNullOrEmpty(dist))
				dd = Convert.ToDouble(dist);
			var mr = lr.MainReportCore;
			var mr0 = last0.MainReportCore;
			if (mr == null || mr0 == null)
				return;
			var lat = Convert.ToDouble(mr.Latitude!);
			var lon = Convert.ToDouble(mr.Longitude!);
			var lat0 = Convert.ToDouble(mr0.Latitude!);
			var lon0 = Convert.ToDouble(mr0.Longitude!);
			var geoCoord = new GeoCoordinatePortable.GeoCoordinate(lat, lon);
			double dist0 = new GeoCoordinatePortable.GeoCoordinate(lat0, lon0).GetDistanceTo(geoCoord);
			dd = dd + dist0;
			_localCache.Cache($"last_distance_{deviceId}", dd.ToString());
		}
		/// <summary>
		/// Adds to the running idle seconds the time since the cached last report, but only while
		/// the new report's speed is below 100.
		/// </summary>
		protected void doComputeIdleTimeFromLastLocationReport(EF.LocationReport lr)
		{
			int deviceId = lr.Device_ID;
			EF.LocationReport last0 = _localCache.Get<EF.LocationReport>($"last_location_{deviceId}");
			if (lr == null || last0 == null)
				return;
			if (last0.DateTime_Actual >= lr.DateTime_Actual)
				return;
			string idleTimeString = _localCache.GetString($"last_idle_time_seconds_{deviceId}");
			double dIdleSec = 0;
			if (!string.IsNullOrEmpty(idleTimeString))
				dIdleSec = Convert.ToDouble(idleTimeString);
			var mr = lr.MainReportCore;
			var mr0 = last0.MainReportCore;
			if (mr == null || mr0 == null)
				return;
			if (mr.Speed < 100 && lr.DateTime_Actual != null && last0.DateTime_Actual != null)
			{
				// The gap uses the reports' actual times, not their receive times; e.g. 10:00:00
				// to 10:00:30 adds 30 seconds.
				double diff = (lr.DateTime_Actual!.Value - last0.DateTime_Actual!.Value).TotalSeconds;
				if (diff > MAX_IDLE_GAP_SECONDS)
					return;
				dIdleSec = dIdleSec + diff;
				_localCache.Cache($"last_idle_time_seconds_{deviceId}", dIdleSec.ToString());
			}
		}
		/// <summary>
		/// Sums the speeds of reports at or above 100 and counts them, so the trip can show their
		/// average.
		/// </summary>
		protected void doComputeTotalSpeed(EF.LocationReport lr)
		{
			int deviceId = lr.Device_ID;
			string totalSpeedString = _localCache.GetString($"last_total_speed_{deviceId}");
			double totalSpeed = 0;
			if (!string.IsNullOrEmpty(totalSpeedString))
				totalSpeed = Convert.ToDouble(totalSpeedString);
			string countSpeedString = _localCache.GetString($"last_speed_record_count_{deviceId}");
			int countSpeed = 0;
			if (!string.IsNullOrEmpty(totalSpeedString))
				countSpeed = Convert.ToInt32(countSpeedString);
			var mr = lr.MainReportCore;
			if (mr.Speed >= 100)
			{
				totalSpeed = totalSpeed + mr.Speed ?? 0;
				countSpeed = countSpeed + 1;
				_localCache.Cache($"last_total_speed_{deviceId}", totalSpeed.ToString());
				_localCache.Cache($"last_speed_record_count_{deviceId}", countSpeed.ToString());
			}
		}
		/// <summary>
		/// Keeps the highest speed seen since the last reset, treating a missing speed as 0.
		/// </summary>
		protected void doCheckMaxSpeed(EF.LocationReport lr)
		{
			int deviceId = lr.Device_ID;
			string maxSpeedString = _localCache.GetString($"last_max_speed_{deviceId}");
			double maxSpeed = 0;
			if (!string.IsNullOrEmpty(maxSpeedString))
				maxSpeed = Convert.ToDouble(maxSpeedString);
			var mr = lr.MainReportCore;
			double speed = mr.Speed ?? 0;
			if (speed > maxSpeed)
			{
				_localCache.Cache($"last_max_speed_{deviceId}", speed.ToString());
			}
		}
		/// <summary>
		/// Returns null unless a trip can be closed now; otherwise builds a trip report from the
		/// cached state and clears the per-trip values.
		/// </summary>
		protected EF.LocationReport? doCheckAndUpdateTripReport(EF.Device device, EF.LocationReport? lrNow, DateTime currentDt)
		{
			int devId = device.ID;
			EF.LocationReport? lrStart = _localCache.Get<EF.LocationReport>($"start_location_{devId}");
			EF.LocationReport? lrLast = _localCache.Get<EF.LocationReport>($"last_location_{devId}");
			EF.LocationReport? lrLastMoving = _localCache.Get<EF.LocationReport>($"last_moving_location_{devId}");
			EF.LocationReport? lrLastParked = _localCache.Get<EF.LocationReport>($"last_parked_location_{devId}");
			if (lrStart == null || lrLast == null || lrLastMoving == null)
				return null;
			// A cached entry without an actual time is deleted so the next call does not find it
			// again.
			if (lrStart.DateTime_Actual == null)
			{
				_localCache.Delete($"start_location_{devId}");
				return null;
			}
			if (lrLast.DateTime_Actual == null)
			{
				_localCache.Delete($"last_location_{devId}");
				return null;
			}
			if (lrLastMoving.DateTime_Actual == null)
			{
				_localCache.Delete($"last_moving_location_{devId}");
				return null;
			}
			if (lrLastParked != null)
			{
				if (lrLastParked.DateTime_Actual == null)
				{
					_localCache.Delete($"last_parked_location_{devId}");
					return null;
				}
			}

			// Only a call with no current report, or one with a known speed of 0, can close a
			// trip.
			if (lrNow != null
				&& (lrNow.MainReportCore == null
				|| lrNow.MainReportCore.Speed == null || lrNow.MainReportCore.Speed > 0)
				)
				return null;
			// The gap is measured from the receive time of the last moving report, and a trip
			// closes only after 15 minutes with no newer moving report.
			TimeSpan diffTime = currentDt - lrLastMoving.DateTime_Received!.Value;
			EF.LocationReport? lrTrip = null;
			if (diffTime.TotalMinutes < 15)
				return null;
			using (var context = new QuariVan.EF.CoreContext())
			{
				lrTrip = new QuariVan.EF.LocationReport();
				EF.TripReport trip = new EF.TripReport();
				var dateStart = lrStart.DateTime_Actual!.Value;
				var dateEnd = lrLast.DateTime_Actual!.Value;
				var mrStart = lrStart.MainReportCore!;
				var mrEnd = lrLast.MainReportCore!;
				// When the device was parked before the last report, the trip starts at the parked
				// position instead of the first moving one.
				if (lrLastParked != null && lrLastParked.MainReportCore != null)
				{
					if (lrLastParked.DateTime_Actual < dateEnd)
						mrStart = lrLastParked.MainReportCore!;
				}
				lrTrip.Device_ID = devId;
				lrTrip.Type = 1;
				lrTrip.Generated_Utc = lrLast.Generated_Utc;
				lrTrip.DateTime_Actual = dateEnd;
				lrTrip.DateTime_Received = DateTime.UtcNow;
				lrTrip.IsOldPositionFlag = false;
				trip.Start_Time = dateStart.ToString("HH:mm");
				trip.Start_Latitude = mrStart.Latitude;
				trip.Start_Longitude = mrStart.Longitude;
				trip.End_Latitude = mrEnd.Latitude;
				trip.End_Longitude = mrEnd.Longitude;
				trip.End_Time = dateEnd.ToString("HH:mm");
				trip.Generated_Utc = lrTrip.Generated_Utc;
				TimeSpan diff = dateEnd - dateStart;
				// Durations of a day or more keep the day count, e.g. 26 h 5 min becomes
				// "01:02:05"; shorter ones become e.g. "00:45".
				if (diff.TotalDays >= 1)
					trip.Trip_Time = diff.ToString(@"dd\:hh\:mm");
				else
					trip.Trip_Time = diff.ToString(@"hh\:mm");
				string distString = _localCache.GetString($"last_distance_{devId}");
				float dist = 0f;
				if (!string.IsNullOrEmpty(distString))
				{
					dist = Convert.ToSingle(distString);
				}
				trip.Trip_Distance = dist;
				string maxString = _localCache.GetString($"last_max_speed_{devId}");
				float max = 0f;
				if (!string.IsNullOrEmpty(maxString))
					max = Convert.ToSingle(maxString);
				trip.Max_Speed = max;
				string idleString = _localCache.GetString($"last_idle_time_seconds_{devId}");
				if (!string.IsNullOrEmpty(idleString))
				{
					double dIdleSec = Convert.ToDouble(idleString);
					// Idle time is kept between 0 and the trip length, so it never exceeds the
					// trip.
					if (dIdleSec > diff.TotalSeconds)
						dIdleSec = diff.TotalSeconds;
					if (dIdleSec < 0)
						dIdleSec = 0;
					TimeSpan timeIdle = TimeSpan.FromSeconds(dIdleSec);
					if (timeIdle.TotalDays >= 1)
						trip.Idle_Time = timeIdle.ToString(@"dd\:hh\:mm");
					else
						trip.Idle_Time = timeIdle.ToString(@"hh\:mm");
				}
				string totalSpeedString = _localCache.GetString($"last_total_speed_{devId}");
				string countSpeedString = _localCache.GetString($"last_speed_record_count_{devId}");
				double avg = 0;
				if (!string.IsNullOrEmpty(totalSpeedString) && !string.IsNullOrEmpty(countSpeedString))
				{
					double totalSpeed = Convert.ToDouble(totalSpeedString);
					int countSpeed = Convert.ToInt32(countSpeedString);
					if (countSpeed>0)
						avg = totalSpeed / countSpeed;
					trip.Avg_Speed = (float)Math.Round(avg, 0);
				}
				lrTrip.TripReportCore = trip;
				// A trip is saved only when it lasts at least 2 minutes and covers more than 25 m;
				// the report is returned either way.
				if (diff.TotalMinutes >= 2 && dist > 25f)
				{
					lrTrip.OtherInfo = "Server Generated";
					context.Add(lrTrip);
					context.SaveChanges();
					_logger.Info($"Trip Report Generated: {lrTrip.ID}");
				}
				else
				{
					_logger.Info($"Invalid Parameters for Trip Report Generation: start {lrStart.ID}, end {lrLast.ID}");
				}
				// The start, parked and running values are cleared whether or not the trip was
				// saved, while last_location and last_moving_location stay for the next trip.
				_localCache.Delete($"start_location_{devId}");
				_localCache.Delete($"last_parked_location_{devId}");
				_localCache.Delete($"last_distance_{devId}");
				_localCache.Delete($"last_idle_time_seconds_{devId}");
				_localCache.Delete($"last_max_speed_{devId}");
				_localCache.Delete($"last_total_speed_{devId}");
				_localCache.Delete($"last_speed_record_count_{devId}");
			}
			return lrTrip;
		}
		protected bool hasStartLocation(int deviceId)
		{
			return _localCache.HasKey($"start_location_{deviceId}");
		}
		/// <summary>
		/// Stores the first moving report as the trip start; CacheIfNotExist keeps later reports
		/// from replacing it until doCheckAndUpdateTripReport deletes it.
		/// </summary>
		protected void doCheckStartLocation(EF.LocationReport lr)
		{
			var mr = lr.MainReportCore!;
			if (mr.Speed == null || mr.Speed == 0)
				return;
			if (_localCache.HasKey($"last_location_{lr.Device_ID}"))
			{
				var lastLocationReport = _localCache.Get<EF.LocationReport>($"last_location_{lr.Device_ID}");
				if (lastLocationReport.DateTime_Actual != null && lr.DateTime_Actual != null)
				{
					// A report older than the cached last one cannot start a trip.
					if (lastLocationReport.DateTime_Actual > lr.DateTime_Actual)
					{
						return;
					}
				}
			}
			_localCache.CacheIfNotExist<EF.LocationReport>($"start_location_{lr.Device_ID}", lr);
		}
		/// <summary>
		/// Each slot is replaced only by a report with a strictly later actual time, and a cached
		/// entry whose time is null is never replaced here.
		/// </summary>
		protected void doCheckLastReports(EF.LocationReport lr)
		{
			var lrLast = _localCache.Get<EF.LocationReport>($"last_location_{lr.Device_ID}");
			var lrLastMoving = _localCache.Get<EF.LocationReport>($"last_moving_location_{lr.Device_ID}");
			var lrLastParked = _localCache.Get<EF.LocationReport>($"last_parked_location_{lr.Device_ID}");
			if (lr.DateTime_Actual != null)
			{
				if (lrLast == null || (lrLast.DateTime_Actual != null && lrLast.DateTime_Actual < lr.DateTime_Actual))
					_localCache.Cache<EF.LocationReport>($"last_location_{lr.Device_ID}", lr);
			}
			if (lr.DateTime_Actual != null)
			{
				if (lrLastMoving == null || (lrLastMoving.DateTime_Actual != null && lrLastMoving.DateTime_Actual < lr.DateTime_Actual))
				{
					// Only type 12 reports update the moving slot, and only type 13 reports update
					// the parked slot below.
					if (lr.Type == 12)
						_localCache.Cache<EF.LocationReport>($"last_moving_location_{lr.Device_ID}", lr);
				}
			}
			if (lr.DateTime_Actual != null)
			{
				if (lrLastParked == null || (lrLastParked.DateTime_Actual != null && lrLastParked.DateTime_Actual < lr.DateTime_Actual))
				{
					if (lr.Type == 13)
						_localCache.Cache<EF.LocationReport>($"last_parked_location_{lr.Device_ID}", lr);
				}
			}
			// last_received is overwritten by every report, whatever its time.
			_localCache.Cache<EF.LocationReport>($"last_received_{lr.Device_ID}", lr);
		}
		/// <summary>
		/// Null entries in the list are skipped; the rest are published in list order.
		/// </summary>
		protected virtual void publishLocationReports(EF.Device device, List<EF.LocationReport> lrs)
		{
			foreach (var lr in lrs)
			{
				if (lr == null)
					continue;
				_mq.PublishMessage(device, lr);
			}
		}
		protected virtual void publishOutboundCommand(EF.Device device, EF.OutboundSMS command)
		{
			// Commands are dropped without error when no message queue has been set.
			if (_mq == null)
			{
				return;
			}
			_mq.PublishMessage(device, command);
		}

	}
}
