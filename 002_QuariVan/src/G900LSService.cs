/*
 * Runs a hosted network listener for G900LS tracking terminals and turns each received packet into
 * stored and published location reports. Raw data from a connection is split into packets by
 * G900LSReceivedData.NormalizeData and each packet is decoded by G900LSProcessor. A login packet
 * binds the terminal IMEI and device to the connection. Later packets on that connection are saved
 * through the location report repository, fed to the trip report check service, published to the
 * message queue and then acknowledged. The last ignition state of each device is kept in the
 * shared cache, so status heartbeats produce a report only when that state changes.
 */
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuariVan.EF;

namespace QuariVan
{
    public class G900LSService : TMService, IHostedService, IDisposable
    {
        private const string MODEM_IMEI = "#G900LSConnector#";
        /// <summary>
        /// Speed threshold handed to the trip report check service. Reported speeds are multiplied
        /// by 1000 in saveGpsLocationPacketUtcMessage, so a raw speed value of 5 reaches exactly
        /// this value.
        /// </summary>
        private const int MINIMUM_SPEED_TO_CONSIDER_MOVING = 5000;
        /// <summary>
        /// Cache key for the last ignition state of a device, filled in with the device ID; device
        /// 42 gives "g900ls.dev_42.ign".
        /// </summary>
        private const string IGNITION_KEY_STATUS_FORMAT = "g900ls.dev_{0}.ign";
        private EFCache.ICache _cache;

        private ITMServer _server;
        private ITMServerFactory _tmServerFactory;
        private ILoggerFactory _loggerFactory;
        private IModemRepository _modemRepository;
        private IDeviceRepository _deviceRepository;
        private IOutboundMessageService _outboundMessageService;
        private ISpeedCheckService _speedCheckService;
        private ILocationReportRepository _locationReportRepository;
        private G900LSProcessor _processor;
        private ITripReportCheckService _tripReportCheckService;
        /// <summary>
        /// Fallback time zone for the local time of reports. It is read in StartAsync and stays
        /// null until then.
        /// </summary>
        private string _defaultDeviceTimezone;

        public G900LSService(Microsoft.Extensions.Configuration.IConfiguration config, EFCache.ICache cache, ITMServerFactory tmServerFactory,ILoggerFactory loggerFactory, 
            IModemRepository modemRepository,
            IDeviceRepository deviceRepository,
            IOutboundMessageServiceFactory outboundMessageServiceFactory,
            ILocationReportRepository locationReportRepository,
            IMQ mq,
            ITripReportCheckServiceFactory tripReportCheckServiceFactory,
            IPublishConnectionStatus publishConnectionStatus,
            IDeviceRepositoryFactory? deviceRepositoryFactory = null
            ) : base(config)
        {
            _cache = cache;
            _publishConnectionStatus = publishConnectionStatus;
            _tmServerFactory = tmServerFactory;
            _loggerFactory = loggerFactory;
            _modemRepository = modemRepository;
            // A supplied device repository factory takes precedence over the injected repository
            // and is given this service.
            _deviceRepository = deviceRepositoryFactory != null ? deviceRepositoryFactory.make(this) : deviceRepository;
            _outboundMessageService = outboundMessageServiceFactory.make(this);
            _locationReportRepository = locationReportRepository;
            _mq = mq;
            _processor = new G900LSProcessor(loggerFactory);
            _tripReportCheckService = tripReportCheckServiceFactory.getTripReportCheckService(this);
            // Set here so the threshold is already in place when StartAsync starts the check
            // service.
            _tripReportCheckService.setMinimumSpeedToConsiderMoving(MINIMUM_SPEED_TO_CONSIDER_MOVING);
        }
        public Task StartAsync(CancellationToken cancellationToken)
        {
            string port = this._config["ListenPortG900LS"];
            // Falls back to Etc/UTC when the setting is missing.
            _defaultDeviceTimezone = _config["DefaultDeviceTimezone"] ?? "Etc/UTC";
            _modemRepository.checkModemExists(MODEM_IMEI, port, false);
            // The logger is created before the server and its handlers, so no handler logs through
            // a null logger.
            _logger = _loggerFactory.getLogger(this);
            _server = _tmServerFactory.getServer(_config, this);

            // Handlers are attached before Start, so the server's first events already reach them.
            _server.GprsStarted += new OnGprsStarted(GprsStarted);
            _server.GprsClientConnectionAccepted += new OnGprsClientConnectionAccepted(GprsClientConnectionAccepted);
            _server.GprsClientReceivedData += new OnGprsClientReceivedData(GprsClientReceivedData);
            // Disconnects go to the inherited handler that publishes the connection status.
            _server.GprsClientDisconnected += new OnGprsClientDisconnected(onClientDisconnectedPublishStatus);

            _server.Start();
            // The trip report check service is started only after the server has started.
            _tripReportCheckService.start();
            return Task.CompletedTask;
        }

        private void GprsStarted(Object sender)
        {
            _logger.Info("G900LS Server Started...!");
        }

        private void GprsClientConnectionAccepted(Object sender, Object args)
        {            
            _logger.Info("Connected!");
        }

        private void GprsClientReceivedData(object sender, TMClientReceivedData args)
        {            
            string remote = args.Client.RemoteEndPoint.ToString();
            _logger.Info(string.Format("{0} G900LS Received Raw: {1} ", remote, args.DataString));
            // One read can carry several packets, and each is processed in arrival order.
            var packets = G900LSReceivedData.NormalizeData(args);
            foreach (var received in packets)
            {
                processData(received);
            }
            
        }

        private void processData(G900LSReceivedData received)
        {
            // Process
            G900LSProcessedData processed = (G900LSProcessedData)_processor.Process(received);

            // A login packet (0x01) that carries a terminal ID binds that IMEI to the connection.
            // The repository may return null, which leaves Device unset, so later packets are
            // dropped.
            if (received.ProtocolNumber == (byte)0x01 && processed.HasProperty<string>("TerminalId"))
            {
                string imei = processed.Get<string>("TerminalId");
                received.Client.IMEI = imei;
                var device = _deviceRepository.getOrAddDeviceIfAutoAdd(imei, EDeviceType.G900LS);
                if (device != null)
                {
                    received.Client.Device = device;
                    publishConnected(received.Client, device);
                    _tripReportCheckService.AddDeviceId(device.ID);
                }
            }

            // Packets on a connection without a bound IMEI and device stop here, so they are
            // neither saved nor acknowledged.
            if (string.IsNullOrEmpty(received.Client.IMEI) || received.Client.Device == null)
            {
                return;
            }

            List<LocationReport> lrs = saveMessage(received.Client.Device, processed, received);
            // For 0x13, lrs is non-empty only when ignition changed, so a battery report is
            // created only when this heartbeat produced no ignition report.
            bool hasNormalLocationReport = lrs.Count > 0;
            // Runs before the battery report is appended, so only GPS and ignition reports go
            // through the trip check.
            checkTrip(lrs, received, processed);

            if (received.ProtocolNumber == (byte)0x13)
            {
                LocationReport? periodicHealthReport = saveInternalBatteryReport(received.Client.Device, processed, !hasNormalLocationReport);
                if (periodicHealthReport != null)
                {
                    lrs.Add(periodicHealthReport);
                }
            }

            
            // publish Packets
            publishLocationReports(received.Client.Device, lrs);

            // acknowledge
            acknowledgeMessage(received.Client.Device, processed, received);
        }

        /// <summary>
        /// Every report from saveMessage has Generated_Utc set, which the null-forgiving Value
        /// below relies on.
        /// </summary>
        private void checkTrip(List<LocationReport> lrs, G900LSReceivedData received, G900LSProcessedData processed)
        {
            // check publishes the trip report it makes, so it is not added to lrs.
            foreach (LocationReport lr in lrs)
            {
                _tripReportCheckService.check(received.Client.Device, lr, lr.Generated_Utc!.Value);
            }
        }

        /// <summary>
        /// Dispatches on the protocol number. 0x12 and 0x22 share the GPS path, and any other
        /// protocol, including login 0x01, yields an empty list.
        /// </summary>
        private List<LocationReport> saveMessage(Device device, G900LSProcessedData processed, G900LSReceivedData received)
        {
            List<LocationReport> returnList = new List<LocationReport>();

            switch (received.ProtocolNumber)
            {
                case (byte)0x12: // Location information report (GPS)
                    List<LocationReport> locationLrs = saveGpsLocationPacketUtcMessage(device, processed, received);
                    returnList.AddRange(locationLrs);
                    break;
                case (byte)0x13: // Status information
                    // Null when the heartbeat has no ACC field or the ACC state did not change.
                    List<LocationReport>? statusLrs = saveHeartbeatIgnitionStatus(device, processed, received);
                    if (statusLrs != null)
                    {
                        returnList.AddRange(statusLrs);
                    }
                    break;
                case (byte)0x22: // Position information upload
                    List<LocationReport> g900GpsLrs = saveGpsLocationPacketUtcMessage(device, processed, received);
                    returnList.AddRange(g900GpsLrs);
                    break;
            }

            return returnList;
        }

        /// <summary>
        /// Returns null in three cases: the packet has no voltage level,
        /// InternalBatteryReport.HasChanged reports no change, or createReport is false. The change
        /// check runs before createReport is looked at.
        /// </summary>
        private LocationReport? saveInternalBatteryReport(Device device, G900LSProcessedData processed, bool createReport)
        {
            if (!processed.HasProperty<byte>("VoltageLevel"))
                return null;

            byte voltageLevelStatus = processed.Get<byte>("VoltageLevel");
            if (!InternalBatteryReport.HasChanged(_cache, device, voltageLevelStatus.ToString()))
                return null;

            if (!createReport)
                return null;

            // The report is stamped with the server clock. The header shows the level out of 6, so
            // level 4 gives "Status: Voltage Level: 4/6".
            LocationReport lr = InternalBatteryReport.Create(device, DateTime.UtcNow, _defaultDeviceTimezone,
                $"Status: Voltage Level: {voltageLevelStatus}/6",
                InternalBatteryReport.VoltageLevelData(voltageLevelStatus, false));
            _locationReportRepository.save(lr);
            return lr;
        }

        private List<LocationReport>? saveHeartbeatIgnitionStatus(Device device, G900LSProcessedData processed, G900LSReceivedData received)
        {
            var returnList = new List<LocationReport>();
            // 0x13 is a status heartbeat without coordinates: only emit a report when ACC changes.
            if (!processed.HasProperty<bool>("AccOn"))
            {
                return null;
            }

            if (!hasAccChanged(device, processed))
            {
                return null;
            }

            bool accOn = processed.Get<bool>("AccOn");
            var lr = new LocationReport();
            lr.Device_ID = device.ID;
            lr.DateTime_Received = DateTime.UtcNow;
            // The generated time comes from the server clock here, unlike the GPS path, which uses
            // the packet's time.
            DateTime utcNow = DateTime.UtcNow;
            lr.Generated_Utc = utcNow;
            // Local time uses the device's time zone, with the configured default as fallback.
            lr.DateTime_Actual = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);
            lr.IsOldPositionFlag = true; // heartbeat carries no coordinates
            var mainReport = new MainReport
            {
                Latitude = null,
                Longitude = null,
                Speed = null,
            };

            lr.HeaderString = accOn ? "Ignition On" : "Ignition Off";
            lr.Type = accOn ? 5 : 6;
            lr.MainReportCore = mainReport;

            var extendedReport = new ExtendedReport();
            // The extended report receives every decoded field, not just ACC.
            mapAllPropToExtendedReport(device, processed, lr, extendedReport);

            lr.ExtendedReportCore = extendedReport;
            _locationReportRepository.save(lr);
            returnList.Add(lr);

            return returnList;
        }

        private List<LocationReport> saveGpsLocationPacketUtcMessage(Device device, G900LSProcessedData processed, G900LSReceivedData received)
        {
            var returnList = new List<LocationReport>();
            // The processor sets no time on a packet it did not decode (too short, or an invalid date).
            if (!processed.HasProperty<DateTime>("LocalDateTime"))
            {
                return returnList;
            }
            var lr = new LocationReport();
            lr.Device_ID = device.ID;
            lr.DateTime_Received = DateTime.UtcNow;
            // The packet time is relabeled as UTC with SpecifyKind and no conversion, so the
            // decoder's LocalDateTime is stored as if it were already UTC.
            DateTime utcNow = processed.Get<DateTime>("LocalDateTime");
            lr.Generated_Utc = DateTime.SpecifyKind(utcNow, DateTimeKind.Utc);
            lr.DateTime_Actual = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);
            // The position is flagged as old when the GPS has not positioned.
            lr.IsOldPositionFlag = !processed.Get<bool>("GpsHasPositioned");
            var mainReport = new MainReport
            {
                Latitude = processed.Get<double>("Latitude").ToString(),
                Longitude = processed.Get<double>("Longitude").ToString(),
                Speed = processed.Get<byte>("Speed") * 1000,
            };
            int direction = processed.Get<int>("Course");
            mainReport.Direction = Helper.degreeToDirection(direction);

            // A speed of 0 counts as stopped, giving type 11; any positive speed gives type 12.
            if (mainReport.Speed > 0)
            {
                lr.HeaderString = "Moving";
                lr.Type = 12;
            }
            else
            {
                lr.HeaderString = "Stopped";
                lr.Type = 11;
            }

            lr.MainReportCore = mainReport;

            var extendedReport = new ExtendedReport();
            mapAllPropToExtendedReport(device, processed, lr, extendedReport);

            lr.ExtendedReportCore = extendedReport;
            _locationReportRepository.save(lr);
            returnList.Add(lr);

            return returnList;
        }

        /// <summary>
        /// Copies every decoded field as text. Primitives go through ToString unless blank (true
        /// becomes "True"), strings are kept unchanged, and DateTime is written as yyyy-MM-dd
        /// HH:mm:ss. Fields of any other type are skipped.
        /// </summary>
        private void mapAllPropToExtendedReport(Device device, G900LSProcessedData processed, LocationReport lr, ExtendedReport extendedReport)
        {
            foreach (string propName in processed.GetProperties())
            {
                try
                {
                    var val = processed.GetContentField(propName);
                    if (val == null)
                        continue;
                    Type val_type = val.GetType();
                    if (val_type.IsPrimitive)
                    {
                        if (!string.IsNullOrEmpty(val.ToString().Trim()))
                        {
                            extendedReport.AddData(propName, val.ToString());
                        }
                    }
                    else if (val_type == typeof(string))
                    {
                        extendedReport.AddData(propName, val);
                    }
                    else if (val_type == typeof(DateTime))
                    {
                        DateTime dt = (DateTime)val;
                        extendedReport.AddData(propName, dt.ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                }
                catch (Exception ex)
                {
                    // A failing field is logged and the loop moves on to the next field.
                    this._logger.Error(string.Format("Failed map prop to extended: {0}", ex.Message));
                }
            }
        }

        /// <summary>
        /// Does nothing when there is no queue. An exception stops publishing the rest of the list,
        /// is logged at Info and is not rethrown, so acknowledgement still follows.
        /// </summary>
        protected override void publishLocationReports(Device device, List<LocationReport> lrs)
        {
            try
            {
                if (_mq == null)
                    return;

                foreach (var lr in lrs)
                {
                    _mq.PublishMessage(device, lr);
                }
            }
            catch (Exception e)
            {
                this._logger.Info(string.Format("Publish message failed: {0}", e.Message));
            }
        }

        /// <summary>
        /// Runs after saving and publishing, and sends only when GetAck returns bytes.
        /// </summary>
        private void acknowledgeMessage(Device device, G900LSProcessedData processed, G900LSReceivedData received)
        {
            byte[]? ack = received.GetAck();
            if (ack != null)
            {
                received.Client.Send(ack);
            }
        }

        /// <summary>
        /// Publishes the disconnect status for all clients, then stops the trip service, then the
        /// server. _server may be null if StartAsync never ran.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            publishDisconnectAll();
            _tripReportCheckService.stop();
            _server?.Stop();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only stops the trip report check service; the server is stopped in StopAsync.
        /// </summary>
        public new void Dispose()
        {
            _tripReportCheckService?.stop();
        }

        /// <summary>
        /// Compares the ACC state with the device's cache entry. The first state seen is cached and
        /// counts as no change. If the cached timestamp is later than this packet's, it returns
        /// false and leaves the cache alone. An equal state also returns false and keeps the
        /// earlier timestamp. Only a newer, different state is cached and returns true. Example:
        /// cached off at 10:00, packet on at 10:05 gives true; packet on at 09:55 gives false.
        /// </summary>
        private bool hasAccChanged(Device device, G900LSProcessedData processed)
        {
            if (!processed.HasProperty<bool>("AccOn"))
            {
                return false;
            }
            string key_status = string.Format(IGNITION_KEY_STATUS_FORMAT, device.ID);
            bool accOn = processed.Get<bool>("AccOn");
            // Uses the packet's LocalDateTime relabeled as UTC, or the server clock when the
            // packet has no time.
            DateTime? ts = DateTime.UtcNow;
            if (processed.HasProperty<DateTime>("LocalDateTime"))
            {
                ts = processed.Get<DateTime>("LocalDateTime");
                ts = DateTime.SpecifyKind(ts.Value, DateTimeKind.Utc);
            }
            JObject? ign_status = new JObject();
            ign_status["status"] = accOn;
            ign_status["timestamp"] = ts.Value;

            if (!_cache.HasKey(key_status))
            {
                _cache.Cache(key_status, ign_status);
                return false;
            }

            JObject prev_ign_status = _cache.Get<JObject>(key_status);
            if (prev_ign_status.Value<DateTime>("timestamp") > ts.Value)
                return false;

            if (prev_ign_status.Value<bool>("status") == accOn)
                return false;

            _cache.Cache(key_status, ign_status);
            return true;
        }
    }
}
