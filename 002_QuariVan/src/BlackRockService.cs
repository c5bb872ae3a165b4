/*
 * Runs the TCP listener for BlackRock trackers. Each received packet is decoded by
 * BlackRockProcessor and, for four protocol numbers, acknowledged. It is then matched to a device
 * by IMEI, logged per device, and turned into location reports that are saved and published before
 * going to the outbound message service. Ignition and power state per device live in the shared
 * local cache as status/timestamp JSON, so the report type depends on earlier packets. A cached
 * report per device is used to shift the timestamps of reports that lack a fresh fix. StartAsync
 * must run first, because it sets the logger and the server that the handlers use.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using QuariVan.EF;

namespace QuariVan
{
    /// <summary>
    /// _config, _mq, _localCache and _logger are used here but come from the TMService base. This
    /// class assigns them in the constructor and in StartAsync.
    /// </summary>
    public class BlackRockService : TMService, IHostedService, IDisposable
    {
        /// <summary>
        /// Fixed identifier under which StartAsync registers the listening connector through
        /// checkModemExists, together with the configured port.
        /// </summary>
        private const string MODEM_IMEI = "#BlackRockConnector#";
        private const string UTC_TIME_ZONE = "Etc/UTC";
        /// <summary>
        /// Compared with MainReport.Speed, which is the processed speed times 1000. For example, a
        /// processed speed of 2.5 gives 2500 and is not moving, while 4 gives 4000 and is.
        /// </summary>
        private const double MIN_SPEED_FOR_MOVING = 3000;
        /// <summary>
        /// Cache key for the last known ignition state; device 42 gives "blackrock.dev_42.ign". The
        /// value is a JObject with "status" and "timestamp".
        /// </summary>
        private const string IGNITION_KEY_STATUS_FORMAT = "blackrock.dev_{0}.ign";
        /// <summary>
        /// Cache key for the last known power-connected state, in the same status/timestamp JObject
        /// shape as the ignition key.
        /// </summary>
        private const string POWER_CONNECTED_KEY_STATUS_FORMAT = "blackrock.dev_{0}.power";
        /// <summary>
        /// Prefix plus device ID keys a cached LocationReport, which the two timestamp helpers use
        /// as a reference point.
        /// </summary>
        private const string HAS_GPS_PREFIX = "has_gps_";

        
        private ILoggerFactory _loggerFactory;
        private BlackRockProcessor _processor;
        private ITMServerFactory _tmServerFactory;
        private ITMServer _server;
        private IDeviceRepository _deviceRepository;
        private ITripReportCheckService _tripReportCheckService;
        private IModemRepository _modemRepository;
        private IOutboundMessageService _outboundMessageService;
        private ILocationReportRepository _locationReportRepository;

        
        public BlackRockService(IConfiguration config,
            ILoggerFactory loggerFactory, ITMServerFactory tmServerFactory,
            IDeviceRepository deviceRepository, ITripReportCheckServiceFactory tripReportCheckServiceFactory,
            IModemRepository modemRepository, IOutboundMessageServiceFactory outboundMessageServiceFactory,
            IMQ mq, ILocationReportRepository locationReportRepository, EFCache.ICache cache) : base(config)
        {
            _loggerFactory = loggerFactory;
            // The processor is built here rather than injected, so every packet of this service
            // goes through this one instance.
            _processor = new BlackRockProcessor(loggerFactory);
            _tmServerFactory = tmServerFactory;
            _deviceRepository = deviceRepository;
            // The factory receives this service instance, so the trip checker is bound to it.
            _tripReportCheckService = tripReportCheckServiceFactory.getTripReportCheckService(this);
            // Same value as MIN_SPEED_FOR_MOVING, so the trip checker and CreateLocationReport
            // agree on when a device is moving.
            _tripReportCheckService.setMinimumSpeedToConsiderMoving(3000);

            _modemRepository = modemRepository;
            _outboundMessageService = outboundMessageServiceFactory.make(this);
            _mq = mq;
            _locationReportRepository = locationReportRepository;
            _localCache = cache;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            string listenPort = _config["ListenPortBlackRock"];
            // Registers the connector itself under MODEM_IMEI with the port read from
            // configuration ListenPortBlackRock.
            _modemRepository.checkModemExists(MODEM_IMEI, listenPort, false);

            // The logger is assigned here and not in the constructor, so the event handlers below
            // rely on StartAsync having run.
            _logger = _loggerFactory.getLogger(this);

            _server = _tmServerFactory.getServer(_config, this);
            // Handlers are attached before Start, so the started event and the first packets are
            // not missed.
            _server.GprsStarted += new OnGprsStarted(OnServerStarted);
            _server.GprsClientConnectionAccepted += new OnGprsClientConnectionAccepted(OnClientConnected);
            _server.GprsClientReceivedData += new OnGprsClientReceivedData(OnClientDataReceived);
            _server.Start();
            
            _tripReportCheckService.start();

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // The trip checker is stopped before the server. _server is null if StartAsync never
            // ran, hence the null-conditional call.
            _tripReportCheckService.stop();
            _server?.Stop();

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // Stops the checker again even if StopAsync already did. Unsubscribing with new
            // delegate instances works because C# delegate equality compares target and method.
            _tripReportCheckService.stop();
            if (_server != null)
            {
                _server.GprsStarted -= new OnGprsStarted(OnServerStarted);
                _server.GprsClientConnectionAccepted -= new OnGprsClientConnectionAccepted(OnClientConnected);
                _server.GprsClientReceivedData -= new OnGprsClientReceivedData(OnClientDataReceived);
                _server.Stop();
            }
        }

        private void OnServerStarted(object sender)
        {
            _logger.Info("BlackRock Server Started...!");
        }

        private void OnClientConnected(object sender, object args)
        {
            _logger.Info("BlackRock Device Connected.");
        }

        private void OnClientDataReceived(object sender, TMClientReceivedData args)
        {
            string remoteEndpoint = args.Client.RemoteEndPoint.ToString();
            _logger.Info($"{remoteEndpoint} Received Raw: {args.DataString}");

            // A null result means the packet could not be used. No ACK is sent and nothing is
            // stored for it.
            BlackRockProcessedData processed = _processor.Process(args.Data, args);
            if (processed == null)
            {
                _logger.Warn($"Processed data was null for {remoteEndpoint}");
                return;
            }

            // Send ACK based on protocol
            if (processed.ProtocolNumber == 0x01) // login
            {
                byte[] ack = BlackRockProcessor.BuildAck(0x01, (ushort)processed.SerialNumber);
                args.Client.Send(ack);
                _logger.Info($"BlackRock Sent login ACK to {remoteEndpoint}");
            }
            else if (processed.ProtocolNumber == 0x13) // heartbeat
            {
                byte[] ack = BlackRockProcessor.BuildAck(0x13, (ushort)processed.SerialNumber);
                args.Client.Send(ack);
                _logger.Info($"BlackRock Sent heartbeat ACK to {remoteEndpoint}");
            }
            else if (processed.ProtocolNumber == 0x26) // alarm
            {
                byte[] ack = BlackRockProcessor.BuildAck(0x26, (ushort)processed.SerialNumber);
                args.Client.Send(ack);
                _logger.Info($"BlackRock Sent alarm ACK to {remoteEndpoint}");
            }
            else if (processed.ProtocolNumber == 0x19) // alarm with GPS/LBS
            {
                byte[] ack = BlackRockProcessor.BuildAck(0x19, (ushort)processed.SerialNumber);
                args.Client.Send(ack);
                _logger.Info($"BlackRock Sent alarm lbs ACK to {remoteEndpoint}");
            }

            // Packets that carry no IMEI fall back to the IMEI held by the client connection
            // object.
            if (string.IsNullOrEmpty(processed.IMEI))
            {
                processed.IMEI = args.Client.IMEI;
                _logger.Info($"BlackRock IMEI from client connection {processed.IMEI}");
            }

            // Find/create device
            EF.Device device = _deviceRepository.getOrAddDeviceIfAutoAdd(processed.IMEI, EDeviceType.BlackRock);
            // When the repository returns no device, the packet is not logged per device, not
            // stored and not passed to outbound processing.
            if (device == null) return;

            // Log device packet
            logDevicePacket(device, args);

            // Check and update device protocol
            checkDeviceProtocolProperty(device);

            // Register device for trip report checks
            _tripReportCheckService.AddDeviceId(device.ID);         

            // Handle location report and outbound
            HandleProcessedData(processed, device, args);            
        }

        private void logDevicePacket(EF.Device device, TMClientReceivedData args)
        {
            // Each device gets its own logger keyed by its numeric ID, and the raw packet text is
            // written there.
            NLog.ILogger deviceLogger = LogHelper.GetLoggerForDevice(device.ID.ToString());
            deviceLogger.Info(args.DataString);
        }

        /// <summary>
        /// Picks one of three branches from what the packet carries: coordinates, harsh-driving
        /// flags without coordinates, or power state only. Whatever branch runs, even none, the
        /// device and packet are then passed to the outbound message service.
        /// </summary>
        private void HandleProcessedData(BlackRockProcessedData processed, EF.Device device, TMClientReceivedData args)
        {
            BlackRockOutboundMessageCommand outboundCommand;

            if (processed.Latitude != null && processed.Longitude != null)
            {
                _logger.Info($"BlackRock Creating LocationReport for IMEI {processed.IMEI} at {processed.Timestamp}");
                _logger.Info($"BlackRock Latitude: {processed.Latitude}, Longitude: {processed.Longitude}, Speed: {processed.Speed}");

                EF.LocationReport lr = CreateLocationReport(processed, device);
                // The main report is saved before the trip check, and any trip report is appended
                // after it in the published list.
                _locationReportRepository.save(lr);

                List<EF.LocationReport> lrs = new List<EF.LocationReport> { lr };
                // Reports flagged by checkAdvanceTimestamp as too far in the future skip the trip
                // check.
                if (!(lr.DeleteFlag ?? false))
                {
                    var tripReportLr = checkTripReport(device, lr);
                    if (tripReportLr != null)
                    {
                        lrs.Add(tripReportLr);
                    }
                }

                // Try to create power cut report
                EF.LocationReport powerCutLr = CreateLocationReportIfIsPowerCut(processed, device);
                if(powerCutLr != null)
                {
                    _locationReportRepository.save(powerCutLr);
                    lrs.Add(powerCutLr);
                }

                publishLocationReports(device, lrs);
            }
            else if (processed.IsHarshAcc != null || processed.IsHarshDec != null || processed.IsHarshCornering != null)
            {
                // These reports carry no coordinates; CreateOldLocationReport derives their times
                // from the cached reference report.
                EF.LocationReport oldLr = CreateOldLocationReport(processed, device);
                _locationReportRepository.save(oldLr);

                var oldLrs = new List<EF.LocationReport> { oldLr };

                publishLocationReports(device, oldLrs);
            }
            else if(processed.IsPowerConnected != null)
            {
                // Try to create power cut report
                EF.LocationReport powerCutLr = CreateLocationReportIfIsPowerCut(processed, device);
                if (powerCutLr != null)
                {
                    _locationReportRepository.save(powerCutLr);

                    var oldLrs = new List<EF.LocationReport> { powerCutLr };

                    publishLocationReports(device, oldLrs);
                }
            }


            outboundCommand = new BlackRockOutboundMessageCommand(device, args);
            _outboundMessageService.process(outboundCommand);
        }

        private void checkAdvanceTimestamp(EF.Device device, EF.LocationReport lr)
        {
            // Reports more than three days ahead of now are kept but flagged deleted. A null
            // Generated_Utc compares as false, so it is not flagged.
            if (lr.Generated_Utc > DateTime.UtcNow.AddDays(3))
            {
                lr.DeleteFlag = true;
            }
        }

        private EF.LocationReport checkTripReport(EF.Device device, EF.LocationReport lr)
        {
            // Requires Generated_Utc to have a value, because .Value is read directly.
            return _tripReportCheckService.check(device, lr, lr.Generated_Utc.Value);
        }

        private EF.LocationReport CreateLocationReport(BlackRockProcessedData processed, EF.Device device)
        {
            var lr = new EF.LocationReport
            {
                Device_ID = device.ID,
                DateTime_Received = DateTime.UtcNow,
                Generated_Utc = processed.Timestamp,
                DateTime_Actual = Helper.ConvertUtcToLocal(processed.Timestamp ?? DateTime.UtcNow, device.TimeZone, UTC_TIME_ZONE),
                IsOldPositionFlag = processed.HasGpsPosition == false
            };

            checkAdvanceTimestamp(device, lr);

            // Status codes missing from the map show as text; for example, code 7 absent from the
            // map gives "Unknown (7)".
            string statusStr = BlackRockConstants.GPS_STATUS_MAP.ContainsKey(processed.GpsStatus) ? BlackRockConstants.GPS_STATUS_MAP[processed.GpsStatus] : $"Unknown ({processed.GpsStatus})";
            string detailsStr = $"GPS Status: {statusStr} and Satellite Count: {processed.SatelliteCount}";

            var mainReport = new MainReport
            {
                Latitude = processed.Latitude?.ToString("F6"),
                Longitude = processed.Longitude?.ToString("F6"),
                Speed = (double)(processed.Speed * 1000),
                Direction = Helper.degreeToDirection(processed.Azimuth),
                Info_Details = detailsStr
            };
            lr.MainReportCore = mainReport;

            // Map BlackRock codes to general report types
            bool hasAccChanged = false;            
            // Harsh or vibration packets skip the ignition check, so they never update the
            // ignition cache entry.
            if (!((processed.IsHarshAcc ?? false) || (processed.IsHarshDec ?? false) || (processed.IsHarshCornering ?? false) || (processed.IsVibrationAlarm ?? false)))
            {
                hasAccChanged = this.hasAccChanged(device, processed);
            }

            // Order of precedence: harsh acceleration, harsh deceleration, cornering, power-cut
            // flag, vibration, ignition change, moving, then stop or start. Only the first match
            // sets the type.
            if (processed.IsHarshAcc ?? false)
            {
                lr.Type = 17; // ACCELERATION
                lr.HeaderString = "Harsh Acceleration";
            }            
            else if (processed.IsHarshDec ?? false)
            {
                lr.Type = 18; // DECELERATION
                lr.HeaderString = "Harsh Deceleration";
            }
            else if (processed.IsHarshCornering ?? false)
            {
                lr.Type = 62; // ACCELERATION_BEFORE_START
                lr.HeaderString = "Harsh Cornering";
            }
            else if (processed.IsPowerCut ?? false)
            {
                lr.Type = (int)EReportType.POWERCUT;
                lr.HeaderString = "PowerCut";
            }
            else if (processed.IsVibrationAlarm ?? false)
            {
                lr.Type = 3; // ALARM
                lr.HeaderString = "Motion Alarm"; 
            }
            else if (hasAccChanged)
            {
                // The new ignition state picks the type. On maps to 5 and off maps to 6.
                lr.Type = (processed.IsIgnitionOn ?? false) ? 5 : 6; // IGNITION=5, OFFIGNITION=6
            }
            else if (mainReport.Speed > MIN_SPEED_FOR_MOVING)
            {
                lr.Type = 12; // IN_BETWEEN_STOPS (moving)
            }
            else
            {
                // The trip checker's start location for the device decides whether this is a stop
                // (11) or a start (13).
                if (_tripReportCheckService.HasStartLocation(device.ID))
                {
                    lr.Type = 11; // NO_TRIP_STOP
                }
                else
                {
                    lr.Type = 13; // NO_TRIP_START
                }
            }

            // Must run after Type is set, because it only adjusts NO_TRIP_START (13) reports.
            cacheResolveOldPsitionTimestamp(lr);

            return lr;
        }

        private EF.LocationReport CreateLocationReportIfIsPowerCut(BlackRockProcessedData processed, EF.Device device)
        {
            // isPowerCut also records the power state, so this call must happen once per packet
            // that carries power state.
            if (!isPowerCut(device, processed))
            {
                return null;
            }

            bool hasGpsPosition = processed.HasGpsPosition ?? false;
            bool hasLatLong = processed.Latitude != null && processed.Longitude != null;
            // The position counts as old when there is no fix or either coordinate is missing.
            bool isOldPosition = !hasGpsPosition || !hasLatLong;

            var lr = new EF.LocationReport
            {
                Device_ID = device.ID,
                DateTime_Received = DateTime.UtcNow,
                Generated_Utc = processed.Timestamp,
                DateTime_Actual = Helper.ConvertUtcToLocal(processed.Timestamp ?? DateTime.UtcNow, device.TimeZone, UTC_TIME_ZONE),
                IsOldPositionFlag = isOldPosition
            };

            checkAdvanceTimestamp(device, lr);

            string statusStr = BlackRockConstants.GPS_STATUS_MAP.ContainsKey(processed.GpsStatus) ? BlackRockConstants.GPS_STATUS_MAP[processed.GpsStatus] : $"Unknown ({processed.GpsStatus})";
            string detailsStr = $"GPS Status: {statusStr} and Satellite Count: {processed.SatelliteCount}";

            // Coordinates are written only when both exist. No Speed is set on power-cut reports.
            var mainReport = new MainReport
            {                
                Latitude = hasLatLong ? processed.Latitude?.ToString("F6") : null,
                Longitude = hasLatLong ? processed.Longitude?.ToString("F6") : null,                
                Direction = Helper.degreeToDirection(processed.Azimuth),
                Info_Details = detailsStr
            };
            lr.MainReportCore = mainReport;

            lr.Type = (int)EReportType.POWERCUT;
            lr.HeaderString = "PowerCut";
            cacheResolveOldPsitionTimestamp(lr);

            return lr;
        }

        private EF.LocationReport CreateOldLocationReport(BlackRockProcessedData processed, EF.Device device)
        {
            // For devices that send alarms without GPS, we need to create old location reports

            var lr = new EF.LocationReport
            {
                Device_ID = device.ID,
                DateTime_Received = DateTime.UtcNow,
                IsOldPositionFlag = true
            };

            // Takes the times from the cached reference report when one exists. The fallbacks
            // below fill anything still empty with now.
            forceOldPositionTimestamp(lr);

            if (!lr.DateTime_Actual.HasValue)
            {
                lr.DateTime_Actual = Helper.ConvertUtcToLocal(DateTime.UtcNow, device.TimeZone, UTC_TIME_ZONE);
            }

            if (!lr.Generated_Utc.HasValue)
            {
                lr.Generated_Utc = DateTime.UtcNow;
            }

            checkAdvanceTimestamp(device, lr);

            var mainReport = new MainReport
            {
                Latitude = null,
                Longitude = null,
                Speed = null,
                Direction = null
            };
            lr.MainReportCore = mainReport;                       

            // If all three flags are false rather than null, no Type or header is assigned.
            if (processed.IsHarshAcc ?? false)
            {
                lr.Type = 17; // ACCELERATION
                lr.HeaderString = "Harsh Acceleration";
            }
            else if (processed.IsHarshDec ?? false)
            {
                lr.Type = 18; // DECELERATION
                lr.HeaderString = "Harsh Deceleration";
            }
            else if (processed.IsHarshCornering ?? false)
            {
                lr.Type = 62; // ACCELERATION_BEFORE_START as placeholder for Cornering without GPS
                lr.HeaderString = "Harsh Cornering";
            }            

            return lr;
        }

        private void checkDeviceProtocolProperty(EF.Device device)
        {
            // Only set protocol if not already set
            if (device == null) return;
            // An existing protocol value is never overwritten.
            if (!string.IsNullOrEmpty(device.protocol)) return;
            string blackrockProtocol = DeviceProtocol.BlackRockIot;

            _deviceRepository.setDeviceProtocol(device.ID, blackrockProtocol);
            // Mirrors the repository write on the in-memory entity, so later checks on this object
            // see the protocol.
            device.protocol = blackrockProtocol;
        }

        /// <summary>
        /// Checks if the Ignition status has changed
        /// </summary>
        /// <param name="device"></param>
        /// <param name="processed"></param>
        /// <returns></returns>
        private bool hasAccChanged(EF.Device device, BlackRockProcessedData processed)
        {
            string key = string.Format(IGNITION_KEY_STATUS_FORMAT, device.ID);            

            // Missing ignition state or timestamp means no change, and the cache is left
            // untouched.
            if (!processed.IsIgnitionOn.HasValue) return false;
            if (!processed.Timestamp.HasValue) return false;

            // GPS clock not set correctly issue
            if (processed.Timestamp.Value > DateTime.UtcNow)
            {
                // Future timestamps are clamped to now. This changes processed.Timestamp, but
                // CreateLocationReport copied the original value into the report earlier.
                processed.Timestamp = DateTime.UtcNow;
            }


            var jobj = new JObject
            {
                ["status"] = processed.IsIgnitionOn.Value,
                ["timestamp"] = processed.Timestamp.Value
            };

            // The first ignition value seen for a device counts as a change, so its report becomes
            // type 5 or 6.
            if (!_localCache.HasKey(key))
            {                
                _localCache.Cache(key, jobj);
                return true;
            }

            var currentState = _localCache.Get<JObject>(key);

            DateTime dt = ((JToken)currentState).Value<DateTime>("timestamp");

            // Ignore old timestamps
            if (dt > processed.Timestamp.Value)
            {
                if(dt > DateTime.UtcNow)
                {
                    _localCache.Delete(key);
                }
                return false; 
            }

            bool currentIgnition = ((JToken)currentState).Value<bool>("status");

            // If the ignition is the same, no change
            if (currentIgnition == processed.IsIgnitionOn.Value)
            {
                // An unchanged state returns early without refreshing the cached timestamp.
                return false;
            }

            // Example: cached on at 10:00 and a packet says off at 10:05. The cache becomes
            // off/10:05 and the method returns true, giving type 6.
            _localCache.Cache(key, jobj);
            return true;
        }

        private void cacheResolveOldPsitionTimestamp(EF.LocationReport lr)
        {
            // Reports without a device ID are ignored.
            if(lr.Device_ID == 0) { return; }

            bool hasCache = _localCache.HasKey(HAS_GPS_PREFIX + lr.Device_ID.ToString());
            bool type = lr.Type == 13; // NO_TRIP_START

            // The first report seen for a device becomes the reference and is not adjusted.
            if (!hasCache)
            {
                _localCache.Cache(HAS_GPS_PREFIX + lr.Device_ID.ToString(), lr);
                return;
            }

            // Only NO_TRIP_START reports are adjusted. Other types leave the reference unchanged.
            if(!type)
            {
                return;
            }

            EF.LocationReport cachedLr = _localCache.Get <EF.LocationReport>(HAS_GPS_PREFIX + lr.Device_ID.ToString());
            if (!cachedLr.DateTime_Received.HasValue || !cachedLr.DateTime_Actual.HasValue || !lr.DateTime_Received.HasValue || !lr.DateTime_Actual.HasValue)
            {
                return;
            }

            // A repeated local time means the device resent the same time, so the report is
            // shifted by the time elapsed since the reference was received. For example, reference
            // received 12:00:00, new report received 12:00:30 with the same actual time: both
            // times move forward 30 seconds. The reference is kept, so further repeats measure
            // from it.
            if (cachedLr.DateTime_Actual.Value == lr.DateTime_Actual.Value)
            {
                TimeSpan diff = lr.DateTime_Received.Value - cachedLr.DateTime_Received.Value;
                lr.DateTime_Actual = lr.DateTime_Actual.Value.AddSeconds(diff.TotalSeconds);
                lr.Generated_Utc = lr.Generated_Utc.Value.AddSeconds(diff.TotalSeconds);
                return;
            }
            else
            {
                // Cache the current LR for future reference
                _localCache.Cache(HAS_GPS_PREFIX + lr.Device_ID.ToString(), lr);
            }

        }

        private void forceOldPositionTimestamp(EF.LocationReport lr)
        {
            if (lr.Device_ID == 0) { return; }

            bool hasCache = _localCache.HasKey(HAS_GPS_PREFIX + lr.Device_ID.ToString());            

            // Without a reference, this report, which has no times yet, is cached and the caller
            // fills in now.
            if (!hasCache)
            {
                _localCache.Cache(HAS_GPS_PREFIX + lr.Device_ID.ToString(), lr);
                return;
            }

            EF.LocationReport cachedLr = _localCache.Get<EF.LocationReport>(HAS_GPS_PREFIX + lr.Device_ID.ToString());
            if (!cachedLr.DateTime_Received.HasValue || !cachedLr.DateTime_Actual.HasValue || !lr.DateTime_Received.HasValue)
            {
                return;
            }

            // For example, a reference received at 08:00:00 with actual time 07:59:00, and a new
            // report received at 08:02:00, gives an actual time of 08:01:00. The reference is not
            // replaced here.
            TimeSpan diff = lr.DateTime_Received.Value - cachedLr.DateTime_Received.Value;
            lr.DateTime_Actual = cachedLr.DateTime_Actual.Value.AddSeconds(diff.TotalSeconds);
            lr.Generated_Utc = cachedLr.Generated_Utc.Value.AddSeconds(diff.TotalSeconds);

        }

        private bool isPowerCut(EF.Device device, BlackRockProcessedData processed)
        {
            // Packets without power state never count as a cut and do not touch the cache.
            if (!processed.IsPowerConnected.HasValue) return false;
            if (!processed.Timestamp.HasValue)
            {
                // Unlike hasAccChanged, a missing timestamp is replaced with now instead of
                // stopping the check.
                processed.Timestamp = DateTime.UtcNow;
            }

            // GPS clock not set correctly issue
            if (processed.Timestamp.Value > DateTime.UtcNow)
            {
                processed.Timestamp = DateTime.UtcNow;
            }

            string key = string.Format(POWER_CONNECTED_KEY_STATUS_FORMAT, device.ID);


            var jobj = new JObject
            {
                ["status"] = processed.IsPowerConnected.Value,
                ["timestamp"] = processed.Timestamp.Value
            };

            if (!_localCache.HasKey(key))
            {                
                // The first power value seen only seeds the cache and never reports a cut.
                _localCache.Cache(key, jobj);
                return false;
            }

            var currentState = _localCache.Get<JObject>(key);

            DateTime dt = ((JToken)currentState).Value<DateTime>("timestamp");

            // Ignore old timestamps
            if (dt > processed.Timestamp.Value) {
                if(dt > DateTime.UtcNow)
                {
                    _localCache.Delete(key);
                }
                return false;
            }

            bool currentPowerConnected = ((JToken)currentState).Value<bool>("status");

            if (!currentPowerConnected)
            {
                // A reconnection updates the cache but is not a cut.
                if (processed.IsPowerConnected.Value)
                {
                    _localCache.Cache(key, jobj);
                    return false;
                }
            }

            if (currentPowerConnected)
            {                
                // Only connected followed by disconnected returns true.
                if(!processed.IsPowerConnected.Value)
                {
                    _localCache.Cache(key, jobj);
                    return true;                                        
                }
            }

            // Same-state packets still refresh the cached timestamp here, unlike the ignition
            // check.
            _localCache.Cache(key, jobj);            
            return false;
        }
    }
}
