/*
 * Receives tracker messages through a TCP server, turns them into location reports, saves them,
 * and then passes them on. Each raw receive from the server is split into messages. Each message
 * is parsed, acknowledged, and matched to a device. It is then saved as one or two reports, and
 * any trip report that results is added to the list before publishing. Pending outbound messages
 * are then sent for the device. Earlier ignition, harsh-driving and power-cut states are kept in
 * the local cache under per-device keys. These drive which report type is chosen. StartAsync must
 * run before any data arrives, because it creates the logger and the server that every other path
 * uses.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using NLog;
using Newtonsoft.Json.Linq;

namespace QuariVan
{
    /// <summary>
    /// Hosted service for ElraTraG0 devices. _localCache, _mq, _config and _logger are not declared
    /// here and come from TMService.
    /// </summary>
    public class ElraTraG0Service : TMService, Microsoft.Extensions.Hosting.IHostedService, IDisposable
    {
        const string CACHE_FILENAME = "cache_ctkg0.db";
        const string UTC_TIME_ZONE = "Etc/UTC";
        ElraTraG0Processor _processor;
        ITMServer _server;
        IDeviceRepository _deviceRepository;
        ILocationReportRepository _locationReportRepository;
        ILoggerFactory _loggerFactory;
        ITMServerFactory _tmServerFactory;
        IModemRepository _modemRepository;
        ITripReportCheckService _tripReportCheckService;
        IOutboundMessageService _outboundMessageService;
        IIgnitionPeriodService _ignitionPeriodService;

        /// <summary>
        /// Registered as a modem entry together with the listen port at startup.
        /// </summary>
        const string MODEM_IMEI = "#CTKG0Connector#";
        /// <summary>
        /// Handed to the trip report service in the constructor. It is compared in that service,
        /// not in this class.
        /// </summary>
        const int MINIMUM_SPEED_TO_CONSIDER_MOVING = 5000;

        public ElraTraG0Service(
            IConfiguration config, 
            ILoggerFactory loggerFactory,
            ITMServerFactory tmServerFactory,   
            EFCache.ICache cache,
            IDeviceRepository deviceRepository, 
            ILocationReportRepository locationReportRepository,
            IModemRepository modemRepository,
            IMQ mq,
            ITripReportCheckServiceFactory tripReportCheckServiceFactory,
            IOutboundMessageServiceFactory outboundMessageServiceFactory,
            IIgnitionPeriodService ignitionPeriodService) : base(config)
        {
            // The trip check and outbound message services are built from factories that take this
            // instance. They are created per service, not shared through injection like the
            // repositories.
            _processor = new ElraTraG0Processor();
            _deviceRepository = deviceRepository;
            _locationReportRepository = locationReportRepository;
            _loggerFactory = loggerFactory;
            _tmServerFactory = tmServerFactory;
            _localCache = cache;
            _modemRepository = modemRepository;
            _mq = mq;
            _tripReportCheckService = tripReportCheckServiceFactory.getTripReportCheckService(this);
            _tripReportCheckService.setMinimumSpeedToConsiderMoving(MINIMUM_SPEED_TO_CONSIDER_MOVING);
            _outboundMessageService = outboundMessageServiceFactory.make(this);
            _ignitionPeriodService = ignitionPeriodService;
        }

        #region Handle Server Events
        // event handler
        private void GprsStarted(object sender)
        {
            // called when server has successfully been started
            _logger.Info("FCT Server Started...!");
        }

        // event handler
        private void GprsClientConnectionAccepted(object sender, object args)
        {
            // A client has connected sucessfully
            _logger.Info("Connected!");
        }

        /// <summary>
        /// A single receive may carry several messages. NormalizeData splits them, and each one is
        /// handled fully, in order, before the next.
        /// </summary>
        private void GprsClientReceivedData(object sender, TMClientReceivedData args)
        {
            string remoteEndPtStr = args.Client.RemoteEndPoint.ToString();
            _logger.Info($"{remoteEndPtStr} Received Raw: {args.DataString} ");

            foreach (ElraTraG0ReceivedData data in ElraTraG0ReceivedData.NormalizeData(args))
            {
                processData(data);
            }
        }
        #endregion

        /// <summary>
        /// The order of steps matters. The ack comes before the device lookup, so unknown devices
        /// still get their HTBT or V0 reply. Reports are saved before trip checks, and trip checks
        /// run before publishing, so a trip report is published in the same batch.
        /// </summary>
        private void processData(ElraTraG0ReceivedData args)
        {
            string remoteEndPtStr = args.Client.RemoteEndPoint.ToString();
            _logger.Info($"{remoteEndPtStr} Received: {args.DataString} ");

            ElraTraG0ProcessedData processed = ElraTraG0Processor.ProcessData(args);
            EF.Device device = _deviceRepository.getOrAddDeviceIfAutoAdd(processed.IMEI, EDeviceType.ElraTraG0);

            // This runs before the null check, so a message from an IMEI that is not auto-added is
            // still acknowledged but not stored.
            ack(args, processed);
            
            if (device == null) { return; }
            checkDeviceProtocolProperty(device);

            // The device is registered with the trip service on every message, before its reports
            // are checked.
            _tripReportCheckService.AddDeviceId(device.ID);

            LogHelper.GetLoggerForDevice(device.ID.ToString()).Info(args.DataString);
            List<EF.LocationReport> reports = saveToDatabase(device, processed);                            

            // The loop iterates over a copy because trip reports are appended to reports. Adding
            // to a List while enumerating it throws InvalidOperationException. Generated_Utc.Value
            // is safe to read because commonMappings always sets it.
            List<EF.LocationReport> copy = new List<EF.LocationReport>(reports);

            foreach(EF.LocationReport r in copy)
            {   var tripReport = _tripReportCheckService.check(device, r, r.Generated_Utc.Value);
                if(tripReport != null) { reports.Add(tripReport); }
            }

            // The batch holds zero to two saved reports plus one trip report for each saved report
            // that produced one.
            publishLocationReports(device, reports);
            sendPendingOutboundSms(device, processed, args);
        }

        private void ack(ElraTraG0ReceivedData received, ElraTraG0ProcessedData processed)
        {
            // Only heartbeat (HTBT) and V0 messages are answered. A null response from GetResponse
            // means nothing is sent.
            if(processed.Command != "HTBT" && processed.Command != "V0") { return; }
            byte[] response = processed.GetResponse();
            if(response != null){ received.Client.Send(response); }
        }

        private void sendPendingOutboundSms(EF.Device device, ElraTraG0ProcessedData processed, ElraTraG0ReceivedData args)
        {
            // Devices without an IMEI get no outbound processing. The command bundles the device,
            // connection, parsed data and cache so the outbound service can reply on the same
            // client.
            if(string.IsNullOrEmpty(device.IMEI)) { return; }

            var cmd = 
                new ElraTraG0OutboundMessageCommand(
                device, args, processed, _localCache);

            _outboundMessageService.process(cmd);
        }

        // implements Microsoft.Extensions.Hosting.IHostedService
        public Task StartAsync(CancellationToken cancellationToken)
        {
            // If the key is missing from configuration, listenPort is null and is passed on
            // unchanged.
            const string lkey = "ListenPortElraTraG0";
            string listenPort = this._config[lkey];

            _modemRepository.checkModemExists(MODEM_IMEI, listenPort, false);

            // The logger is assigned before the server is created and started, because the event
            // handlers log through _logger on their first call.
            _logger = _loggerFactory.getLogger(this);
            _server = _tmServerFactory.getServer(_config, this);

            // Handlers are attached before Start so that no early connection or data event is
            // missed.
            _server.GprsStarted += GprsStarted;
            _server.GprsClientConnectionAccepted += GprsClientConnectionAccepted;
            _server.GprsClientReceivedData += GprsClientReceivedData;
            _server.Start();
            _tripReportCheckService.start();
            
            // Startup finishes synchronously, and a completed task is returned once the server has
            // been started.
            return System.Threading.Tasks.Task.CompletedTask;
        }

        // implements Microsoft.Extensions.Hosting.IHostedService
        public Task StopAsync(CancellationToken cancellationToken)
        {
            // The trip service is stopped before the server, mirroring StartAsync in reverse.
            // Dispose repeats the same two calls.
            _tripReportCheckService.stop();
            _server.Stop();
            return System.Threading.Tasks.Task.CompletedTask;
        }

        public void Dispose()
        {
            _tripReportCheckService.stop();
            _server.Stop();
        }

        /// <summary>
        /// Only V1, V2 and V4 messages produce reports. Every other command returns an empty list,
        /// so nothing is saved or published beyond trip checks.
        /// </summary>
        private List<EF.LocationReport> saveToDatabase(EF.Device device, ElraTraG0ProcessedData processed)
        {
            var reports = new List<EF.LocationReport>();
            EF.LocationReport report;

            switch(processed.Command)
            {
                case "V1":
                case "V2":
                case "V4":
                    // A message missing either coordinate yields no report at all, including no
                    // power-cut report.
                    if(!processed.HasProperty("Latitude") || !processed.HasProperty("Longitude")) return reports;
                    report = saveCommonReport(device, processed); if (report != null) { reports.Add(report); }
                    // A single message can give two reports: the common one and, when the alarm
                    // field is present, a power-cut report.
                    if(processed.HasProperty("EquStatus_PowerCutAlarm"))
                    {
                        report = savePowerCutReport(device, processed); if (report != null) { reports.Add(report); }
                    }
                    break;
            }

            return reports;
        }

        /// <summary>
        /// All four status checks run before the type is chosen, and each may update its cache
        /// entry. A harsh-driving change is therefore recorded even when the ignition change wins
        /// the type.
        /// </summary>
        private EF.LocationReport saveCommonReport(EF.Device device, ElraTraG0ProcessedData processed)
        {
            EF.LocationReport lr = new EF.LocationReport();
            EF.MainReport mr = new EF.MainReport();
            lr.MainReportCore = mr;

            commonMappings(lr, mr, device, processed);
            
            bool?  ignitionStatusSwitch= getIgnitionStatus(device, processed);
            bool?  harshBrakingStatus = getHarshBrakingStatus(device, processed);
            bool?  harshAccelerationStatus = getHarshAccelerationStatus(device, processed);
            bool? harshCorneringStatus= getHarshCorneringStatus(device, processed);

            // Ignition returns true on the first report ever seen for a device. The harsh checks
            // return false in that case, so a device's first report is typed by ignition.
            bool update = shouldUpdateIgnitionStatus(device, ignitionStatusSwitch, lr.DateTime_Actual);
            bool hasHarshBrakingChanged = hasHarshBrakingStatusChanged(device, harshBrakingStatus, lr.DateTime_Actual);
            bool hasHarshAccelerationChanged = hasHarshAccelerationStatusChanged(device, harshAccelerationStatus, lr.DateTime_Actual);
            bool hasHarshCorneringStatus = hasHarshCorneringStatusChanged(device, harshCorneringStatus, lr.DateTime_Actual);

            // Priority runs ignition change, then harsh braking, then harsh acceleration, then
            // harsh cornering, then speed. Harsh types apply only on a change to true, not a
            // change to false.
            if(update)
            {
                lr.Type = ignitionStatusSwitch.Value? 5: 6;
                _ignitionPeriodService.check(device, lr); //Generate acc starts and acc stops

            }
            else if (hasHarshBrakingChanged && harshBrakingStatus.Value)
            {
                lr.Type = 18;
            }
            else if (hasHarshAccelerationChanged && harshAccelerationStatus.Value)
            {
                lr.Type = 17;
            }
            else if(hasHarshCorneringStatus && harshCorneringStatus.Value)
            {
                lr.Type = 62;
            }
            else
            {
                // For example, speed 0 with a trip start location gives 11, and speed 0 without
                // one gives 13. A missing speed follows the same rule as speed 0, while any
                // positive speed gives 12.
                if(mr.Speed.HasValue)
                {
                    if(mr.Speed.Value > 0) lr.Type = 12;
                    else if(_tripReportCheckService.HasStartLocation(device.ID)) lr.Type = 11;
                    else lr.Type = 13;
                }
                else
                {
                    if(_tripReportCheckService.HasStartLocation(device.ID))
                    {
                        lr.Type = 11;
                    }
                    else
                    {
                        lr.Type = 13;
                    };
                }
            }

            // Coordinates are checked and possibly replaced before the save, so the stored record
            // holds the final position.
            doCheckOldLocation(lr);
            _locationReportRepository.save(lr);
            _logger.Info("Location Report Processed: " + lr.ID.ToString());
            return lr;
        }

        /// <summary>
        /// The power-cut alarm is edge-triggered. A report of type 66 is saved only on a change
        /// from false to true. A change from true to false just updates the cache and returns null.
        /// </summary>
        private EF.LocationReport savePowerCutReport(EF.Device device, ElraTraG0ProcessedData processed)
        {
            bool powerCutAlarm = processed.Get<bool>("EquStatus_PowerCutAlarm");
            bool lastStatus = false;
            string cacheKey = $"CTKG0_POWER_CUT_ALARM_{device.ID}";
            // With no cached entry the last status counts as false, so the first alarm seen for a
            // device produces a report.
            if (_localCache.HasKey(cacheKey)) { lastStatus = _localCache.Get<bool>(cacheKey); }
            if(powerCutAlarm == lastStatus) { return null; }
            if(!powerCutAlarm)
            {
                _localCache.Cache<bool>(cacheKey, powerCutAlarm);
                return null;
            }

            // The report gets the same time, position, speed and direction mapping as the common
            // report.
            EF.LocationReport lr = new EF.LocationReport();
            EF.MainReport mr = new EF.MainReport();
            lr.MainReportCore = mr;

            commonMappings(lr, mr, device, processed);
            lr.Type = 66;
            doCheckOldLocation(lr);
            _locationReportRepository.save(lr);
            _logger.Info("Location Report Processed: " + lr.ID.ToString());
            // The cache is written only after the save, so the next message compares against the
            // state that was actually recorded.
            _localCache.Cache<bool>(cacheKey, powerCutAlarm);
            return lr;
        }

        /// <summary>
        /// This fills the fields shared by both report kinds. Generated_Utc is always set, falling
        /// back to the receive time when the message has no timestamp.
        /// </summary>
        private void commonMappings(EF.LocationReport lr, EF.MainReport mr, EF.Device device, ElraTraG0ProcessedData processed)
        {
            if(!processed.HasProperty("UtcDateTimeObject"))
                lr.Generated_Utc = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc);
            else 
                lr.Generated_Utc = processed.Get<DateTime>("UtcDateTimeObject");

            // DateTime_Actual is the device's local time. The status change checks compare cached
            // timestamps against this local value, not UTC.
            lr.DateTime_Actual = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value, device.TimeZone, UTC_TIME_ZONE);
            lr.Device_ID = device.ID;
            lr.DateTime_Received = DateTime.UtcNow;

            if (processed.HasProperty("Latitude") && processed.HasProperty("Longitude"))
            {
                mr.Latitude = processed.Get<decimal>("Latitude").ToString();
                mr.Longitude = processed.Get<decimal>("Longitude").ToString();
            }

            // For example, 36.5 km/h is stored as 36500.
            if(processed.HasProperty("SpeedKph"))
            {
                double speedKph = processed.Get<double>("SpeedKph");
                mr.Speed = speedKph * 1000; // Store in meters per hour to be consistent with instruxction for calculating distance
            }

            if(processed.HasProperty("DirectionWord")) mr.Direction = processed.Get<string>("DirectionWord");
        }

        /// <summary>
        /// The property must exist with a bool type, or the result is null. A null result makes the
        /// matching change check return false.
        /// </summary>
        private bool? getIgnitionStatus(EF.Device device, ElraTraG0ProcessedData processed) 
        {
            return !processed.HasProperty<bool>("EquStatus_AccOn") ? 
                null: (bool?) processed.Get<bool>("EquStatus_AccOn");
        }

        private bool? getHarshBrakingStatus(EF.Device device, ElraTraG0ProcessedData processed) 
        {
            return !processed.HasProperty<bool>("EquStatus_HarshBraking") ? 
                null: (bool?) processed.Get<bool>("EquStatus_HarshBraking");
        }

        private bool? getHarshAccelerationStatus(EF.Device device, ElraTraG0ProcessedData processed) 
        {
            return !processed.HasProperty<bool>("EquStatus_HarshAcceleration") ? 
                null: (bool?) processed.Get<bool>("EquStatus_HarshAcceleration");
        }

        private bool? getHarshCorneringStatus(EF.Device device, ElraTraG0ProcessedData processed) 
        {
            return !processed.HasProperty<bool>("EquStatus_HarshCornering") ? 
                null: (bool?) processed.Get<bool>("EquStatus_HarshCornering");
        }
        
        //If it has never been updated, or it is not older than the cached status and the status differs, it should be updated.
        private bool shouldUpdateIgnitionStatus(EF.Device device, bool? status, DateTime? timestamp)
        {
            // With no status or time, nothing is compared and the cache is left untouched.
            if (!status.HasValue || !timestamp.HasValue) return false;
            
            string cacheKey = $"IGNITION_STATUS_{device.ID}";
            var hasCachedValue = _localCache.HasKey(cacheKey);

            var newEntry = new JObject();
            newEntry["status"] = status.Value;
            newEntry["timestamp"] = timestamp.Value;

            // If this is the first time a report with this status is processed, 
            // then there is nothing to compare with, so just cache the entry
            if(!hasCachedValue)
            {   _localCache.Cache<JObject>(cacheKey, newEntry);
                // The first value seen counts as a change, so it produces an ignition report. It
                // also starts the ignition period check in saveCommonReport.
                return true;
            }

            JObject cachedEntry = _localCache.Get<JObject>(cacheKey);

            //If the entry currently in the cache is more recent then there is no need to update it
            if(cachedEntry.Value<DateTime>("timestamp") > timestamp.Value) return false;

            //If its the same state then no need to update it.
            if(cachedEntry.Value<bool>("status") == status.Value) return false;
            
            _localCache.Cache<JObject>(cacheKey, newEntry);
            return true;
        }

        /// <summary>
        /// This follows the same rules as the ignition check, except that the first value seen only
        /// seeds the cache and reports no change. For example, cached {false, 10:00} and a new
        /// {true, 10:05} returns true and replaces the entry. A new {true, 09:55} returns false and
        /// leaves the cache as it is.
        /// </summary>
        private bool hasHarshBrakingStatusChanged(EF.Device device, bool? status, DateTime? timestamp)
        {
            if (!status.HasValue || !timestamp.HasValue) return false;
            
            string cacheKey = $"CTKG0_HARSH_BRAKING_{device.ID}";
            var hasCachedValue = _localCache.HasKey(cacheKey);

            var newEntry = new JObject();
            newEntry["status"] = status.Value;
            newEntry["timestamp"] = timestamp.Value;

            // If this is the first time a report with this status is processed, 
            // then there is nothing to compare with, so just cache the entry
            if(!hasCachedValue)
            {   _localCache.Cache<JObject>(cacheKey, newEntry);
                // With no earlier value to compare against, no transition can be reported.
                return false;
            }

            JObject cachedEntry = _localCache.Get<JObject>(cacheKey);

            //If the entry currently in the cache is more recent then there is no need to update it
            if(cachedEntry.Value<DateTime>("timestamp") > timestamp.Value) return false;

            //If its the same state then no need to update it.
            if(cachedEntry.Value<bool>("status") == status.Value) return false;
            
            _localCache.Cache<JObject>(cacheKey, newEntry);
            return true;
        }

        /// <summary>
        /// This follows the same cache rules as the braking check, under its own key, so the two
        /// states are tracked separately.
        /// </summary>
        private bool hasHarshAccelerationStatusChanged(EF.Device device, bool? status, DateTime? timestamp)
        {
            if (!status.HasValue || !timestamp.HasValue) return false;
            
            string cacheKey = $"CTKG0_HARSH_ACCELERATION_{device.ID}";
            var hasCachedValue = _localCache.HasKey(cacheKey);

            var newEntry = new JObject();
            newEntry["status"] = status.Value;
            newEntry["timestamp"] = timestamp.Value;

            // If this is the first time a report with this status is processed, 
            // then there is nothing to compare with, so just cache the entry
            if(!hasCachedValue)
            {   _localCache.Cache<JObject>(cacheKey, newEntry);
                return false;
            }

            JObject cachedEntry = _localCache.Get<JObject>(cacheKey);

            //If the entry currently in the cache is more recent then there is no need to update it
            if(cachedEntry.Value<DateTime>("timestamp") > timestamp.Value) return false;

            //If its the same state then no need to update it.
            if(cachedEntry.Value<bool>("status") == status.Value) return false;
            
            _localCache.Cache<JObject>(cacheKey, newEntry);
            return true;
        }

        /// <summary>
        /// This follows the same cache rules as the braking check, under its own key. An equal
        /// timestamp with a different status still counts as a change, because only a strictly
        /// newer cached time blocks it.
        /// </summary>
        private bool hasHarshCorneringStatusChanged(EF.Device device, bool? status, DateTime? timestamp)
        {
            if (!status.HasValue || !timestamp.HasValue) return false;
            
            string cacheKey = $"CTKG0_HARSH_CORNERING_{device.ID}";
            var hasCachedValue = _localCache.HasKey(cacheKey);

            var newEntry = new JObject();
            newEntry["status"] = status.Value;
            newEntry["timestamp"] = timestamp.Value;

            // If this is the first time a report with this status is processed, 
            // then there is nothing to compare with, so just cache the entry
            if(!hasCachedValue)
            {   _localCache.Cache<JObject>(cacheKey, newEntry);
                return false;
            }

            JObject cachedEntry = _localCache.Get<JObject>(cacheKey);

            //If the entry currently in the cache is more recent then there is no need to update it
            if(cachedEntry.Value<DateTime>("timestamp") > timestamp.Value) return false;

            //If its the same state then no need to update it.
            if(cachedEntry.Value<bool>("status") == status.Value) return false;
            
            _localCache.Cache<JObject>(cacheKey, newEntry);
            return true;
        }

        /// <summary>
        /// This marks a report as an old position when its coordinates are unusable. It then may
        /// borrow the coordinates of the cached last location for the device.
        /// </summary>
        private void doCheckOldLocation(EF.LocationReport lrRef)
        {
            
            // Check to see if the lat and lng is zero
            if(lrRef == null || lrRef.MainReportCore == null) return;
            EF.MainReport mrRef = lrRef.MainReportCore;
            decimal? lat = mrRef.GetLatitudeDecimal();
            decimal? lng = mrRef.GetLongitudeDecimal();
            // The flag is set only when both coordinates are null or both are exactly 0. For
            // example, lat 0 and lng null is not flagged, because the lifted null != 0 comparison
            // is true.
            if(!((lat.HasValue || lng.HasValue) && (lat != 0 || lng != 0)))
            {
                lrRef.IsOldPositionFlag = true;
            }

            // Then populate the lat and lng with the data in memory since it is the last known position...
            // This is a "virtual" location ...
            EF.LocationReport lr_virtual = 
                (EF.LocationReport) _localCache.Get<EF.LocationReport>("last_location_" + lrRef.Device_ID.ToString());
            // Without a cached last location, the flag stays set but the coordinates are left as
            // they came.
            if(lr_virtual == null) return;
            EF.MainReport mr_virtual = lr_virtual.MainReportCore;
            if(mr_virtual == null) return;
            // check the datetime
            if(lrRef.IsOldPositionFlag)
            {
                // Coordinates are copied only for flagged reports that are newer than the cached
                // location. Older flagged reports keep their own coordinates.
                if(lrRef.DateTime_Actual > lr_virtual.DateTime_Actual)
                {
                    lrRef.MainReportCore.Latitude = mr_virtual.Latitude;
                    lrRef.MainReportCore.Longitude = mr_virtual.Longitude;
                }
            }
        }

        /// <summary>
        /// A device with no protocol gets FCTv1, both in the repository and on the in-memory
        /// object. An existing protocol is never overwritten here.
        /// </summary>
        private void checkDeviceProtocolProperty(EF.Device device)
        {
            if(!string.IsNullOrEmpty(device.protocol)) return;
            string protocol = DeviceProtocol.FCTv1;    
            _deviceRepository.setDeviceProtocol(device.ID, protocol);
            device.protocol = protocol;
        }
    }

}
