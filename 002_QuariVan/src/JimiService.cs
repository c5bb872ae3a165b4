/*
 * Receives raw packets from the Jimi TCP server, turns them into location reports and sends them
 * on. Each received buffer is split into packets. A G900LS normalizer is used when either of two
 * fixed identifiers appears in the hex payload or on the device bound to the connection. Each
 * packet then goes through processData: it is parsed, the terminal is bound to a device on
 * protocol-1 packets, GPS reports are saved and published to the message queue, the packet's ack
 * is sent, and the packet is handed to the outbound message service. The last ignition state of
 * each device is kept in the shared cache, so a report is labelled Ignition On/Off only when that
 * state flips. StartAsync must run before any data arrives, because it sets the logger, the
 * default timezone and the server handlers.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuariVan.EF;
using QuariVan.EFCache;

namespace QuariVan
{
    public class JimiService : TMService, Microsoft.Extensions.Hosting.IHostedService, IDisposable
    {
        /// <summary>
        /// Pseudo-IMEI under which the connector itself is registered as a modem, together with the
        /// listen port, in StartAsync.
        /// </summary>
        private const string MODEM_IMEI = "#JimiConnector#";
        /// <summary>
        /// Cache key pattern for a device's last ignition state; for device ID 42 the key becomes
        /// jimi.dev_42.ign.
        /// </summary>
        private const string IGNITION_KEY_STATUS_FORMAT = "jimi.dev_{0}.ign";

        private readonly ICache _cache;
        private ITMServer _server;
        private readonly ITMServerFactory _tmServerFactory;
        private readonly ILoggerFactory _loggerFactory;
        private readonly IModemRepository _modemRepository;
        private readonly IDeviceRepository _deviceRepository;
        private readonly IOutboundMessageService _outboundMessageService;
        private readonly ISpeedCheckService _speedCheckService;
        private readonly ILocationReportRepository _locationReportRepository;
        /// <summary>
        /// The packet's runtime type in processData decides whether this processor or the G900LS
        /// one below parses it.
        /// </summary>
        private JimiProcessor _processor;
        private readonly ITripReportCheckService _tripReportCheckService;
        private G900LSProcessor _g900lsProcessor;
        /// <summary>
        /// Set in StartAsync and passed to every UTC-to-local conversion as the fallback when a
        /// device has no timezone.
        /// </summary>
        private string _defaultDeviceTimezone;
        /// <summary>
        /// Also handed to the trip check service in the constructor. It is compared against
        /// MainReport.Speed, which is the packet speed times 1000: a speed of 5 gives 5000, which
        /// is not above the limit, while 6 gives 6000 and counts as moving.
        /// </summary>
        private const int MINIMUM_SPEED_TO_CONSIDER_MOVING = 5000; // in mm/s ~ 5 km/h


        public JimiService(Microsoft.Extensions.Configuration.IConfiguration config,
                            ICache cache,
            ITMServerFactory tmServerFactory,
                            ILoggerFactory loggerFactory,
                            IModemRepository modemRepository,
                            IDeviceRepository deviceRepository,
                            IOutboundMessageServiceFactory outboundMessageServiceFactory,
                            ILocationReportRepository locationReportRepository,
                            IMQ mq,
            ITripReportCheckServiceFactory tripReportCheckServiceFactory,
            IPublishConnectionStatus publishConnectionStatus,
            IDeviceRepositoryFactory deviceRepositoryFactory = null) : base(config)
        {
            _cache = cache;
            _publishConnectionStatus = publishConnectionStatus;
            _tmServerFactory = tmServerFactory;
            _loggerFactory = loggerFactory;
            _modemRepository = modemRepository;
            // A repository made by the factory for this service takes precedence; the directly
            // injected repository is used only when no factory is supplied.
            _deviceRepository = deviceRepositoryFactory != null ? deviceRepositoryFactory.make(this) : deviceRepository;
            _outboundMessageService = outboundMessageServiceFactory.make(this);
            _locationReportRepository = locationReportRepository;
            _mq = mq;
            _processor = new JimiProcessor(loggerFactory);
            _g900lsProcessor = new G900LSProcessor(loggerFactory);
            // The trip check service is created for this service and gets the moving threshold
            // here, before StartAsync starts it.
            _tripReportCheckService = tripReportCheckServiceFactory.getTripReportCheckService(this);
            _tripReportCheckService.setMinimumSpeedToConsiderMoving(MINIMUM_SPEED_TO_CONSIDER_MOVING);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            string listenPort = _config["ListenPortJimi"];
            // Falls back to Etc/UTC when the setting is absent.
            _defaultDeviceTimezone = _config["DefaultDeviceTimezone"] ?? "Etc/UTC";

            _modemRepository.checkModemExists(MODEM_IMEI, listenPort, false);

            // The logger is assigned before the server is created and started, because every event
            // handler below logs through it.
            _logger = _loggerFactory.getLogger(this);
            _server = _tmServerFactory.getServer(_config, this);
            // Handlers are attached before Start so that events raised once the server runs reach
            // them.
            _server.GprsStarted += GprsStarted;
            _server.GprsClientConnectionAccepted += GprsClientConnectionAccepted;
            _server.GprsClientReceivedData += GprsClientReceivedData;
            _server.GprsClientDisconnected += onClientDisconnectedPublishStatus;

            _server.Start();

            _tripReportCheckService.start();
            return Task.CompletedTask;
        }

        private void GprsStarted(object sender)
        {
            _logger.Info("Jimi Server Started...!");
        }

        private void GprsClientConnectionAccepted(object sender, object args)
        {
            _logger.Info("Connected!");
        }

        private void GprsClientReceivedData(object sender, TMClientReceivedData args)
        {
            var remoteEndPoint = args.Client.RemoteEndPoint.ToString();
            _logger.Info(string.Format("{0} Received Raw: {1} ", remoteEndPoint, args.DataString));

            // Hex text of the raw bytes, used here only to search for the two identifiers.
            var receivedData = Helper.BytesToHex(args.Data);

            List<JimiReceivedData> receivedArray = null;
            // A buffer is routed to the G900LS normalizer when it contains either identifier, or
            // when it arrives on a connection already bound to a device with either IMEI, which
            // covers packets whose bytes do not contain it.
            if (
                receivedData.Contains("358735078426284") || 
                receivedData.Contains("863829076160991") ||
                (args.Client.Device != null &&
                    (args.Client.Device.IMEI == "358735078426284" || args.Client.Device.IMEI == "863829076160991"))
            )
            {
                var g900lsReceivedArray = G900LSReceivedData.NormalizeData(args);
                // G900LS packets are copied into a List<JimiReceivedData> so that both branches
                // feed the same loop.
                receivedArray = new List<JimiReceivedData>();
                foreach (var jimiReceived in g900lsReceivedArray)
                {
                    receivedArray.Add(jimiReceived);
                }
            }
            else
            {
                receivedArray = JimiReceivedData.NormalizeData(args);
            }

            // Packets from one buffer are processed one at a time, in order, on the receiving
            // call.
            foreach (var received in receivedArray)
            {
                processData(received);
            }
        }

        /// <summary>
        /// The parser is chosen by the runtime type of the packet, so packets built by the G900LS
        /// normalizer go to the G900LS processor and all others go to the Jimi processor.
        /// </summary>
        private void processData(JimiReceivedData received)
        {
            var processed = (JimiProcessedData)null;
            if (received is G900LSReceivedData)
            {
                processed = (JimiProcessedData)_g900lsProcessor.Process(received);
            }
            else
            {
                processed = (JimiProcessedData)_processor.Process(received);
            }

            // A protocol-1 packet carrying a TerminalId binds the IMEI and the device to the
            // connection and publishes a connected status; if no device comes back, the check
            // below drops the packet.
            if (received.ProtocolNumber == 1)
            {
                if (processed.HasProperty<string>("TerminalId"))
                {
                    var imei = processed.Get<string>("TerminalId");
                    received.Client.IMEI = imei;
                    var device = _deviceRepository.getOrAddDeviceIfAutoAdd(imei, EDeviceType.Jimi);
                    received.Client.Device = device;
                    publishConnected(received.Client, device);
                }
            }

            // Packets on a connection with no bound IMEI or device stop here: nothing is saved,
            // published or acked.
            if (string.IsNullOrEmpty(received.Client.IMEI) || received.Client.Device == null)
            {
                return;
            }

            if (received.Client.Device != null)
            {
                _tripReportCheckService.AddDeviceId(received.Client.Device.ID);
                logDevicePacket(received.Client.Device, received);
            }

            // Order matters: reports are saved and published first, the ack is sent only after
            // that, and the outbound command is processed last.
            var locationReports = saveMessage(received.Client.Device, processed, received);
            publishLocationReports(received.Client.Device, locationReports);

            acknowledgeMessage(received.Client.Device, processed, received);

            var outboundCommand = new JimiOutboundMessageCommand(received.Client.Device, received);

            _outboundMessageService.process(outboundCommand);
        }

        private void logDevicePacket(Device device, JimiReceivedData received)
        {
            // Each device gets its own logger keyed by its ID, which receives the raw packet text.
            var deviceLogger = LogHelper.GetLoggerForDevice(device.ID.ToString());
            deviceLogger.Info(received.DataString);
        }

        private List<LocationReport> saveMessage(Device device, JimiProcessedData processed, JimiReceivedData received)
        {
            var locationReports = new List<LocationReport>();

            // Only protocol numbers 18, 34 and 160 produce a GPS report. Protocol 19 and any other
            // number save nothing, so the trip check loop below has nothing to go over.
            switch (received.ProtocolNumber)
            {
                case 18:
                case 34:
                case 160:
                    var locationReport = saveGpsLocationPacketUtcMessage(device, processed, received);
                    locationReports.AddRange(locationReport);
                    break;
                case 19:
                    break;
            }

            // The loop runs over a copy because forced trip reports are appended to
            // locationReports inside it, and adding to the list being enumerated would throw; the
            // appended reports are not checked again.
            foreach (var lr in new List<LocationReport>(locationReports))
            {
                // Generated_Utc is always set by saveGpsLocationPacketUtcMessage, so .Value is
                // safe to read for reports from that path.
                var forcedTripReport = _tripReportCheckService.check(device, lr, lr.Generated_Utc.Value);
                if (forcedTripReport != null)
                {
                    locationReports.Add(forcedTripReport);
                }
            }
            return locationReports;
        }

        /// <summary>
        /// Builds and saves a report with no position that carries only the ignition state. It
        /// returns null, not an empty list, when AccOn is missing or hasAccChanged finds no flip.
        /// </summary>
        private List<LocationReport> saveHeartbeatIgnitionStatus(Device device, JimiProcessedData processed, JimiReceivedData received)
        {
            var locationReports = new List<LocationReport>();

            if (!processed.HasProperty<bool>("AccOn"))
            {
                return null;
            }

            if (!hasAccChanged(device, processed))
            {
                return null;
            }

            var accOn = processed.Get<bool>("AccOn");

            var locationReport = new LocationReport();
            locationReport.Device_ID = device.ID;
            locationReport.DateTime_Received = DateTime.UtcNow;
            // Both timestamps come from the server clock, because no device time is read on this
            // path.
            var generatedUtc = DateTime.UtcNow;
            locationReport.Generated_Utc = generatedUtc;
            locationReport.DateTime_Actual = Helper.ConvertUtcToLocal(locationReport.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);
            // The report has no coordinates, so it is flagged as an old position.
            locationReport.IsOldPositionFlag = true;

            var mainReport = new MainReport();
            mainReport.Latitude = null;
            mainReport.Longitude = null;
            mainReport.Speed = null;

            locationReport.HeaderString = accOn ? "Ignition On" : "Ignition Off";
            // Uses the same type codes as the GPS path: 5 for ignition on and 6 for ignition off.
            locationReport.Type = accOn ? 5 : 6;

            locationReport.MainReportCore = mainReport;

            var extendedReport = new ExtendedReport();
            mapAllPropToExtendedReport(device, processed, locationReport, extendedReport);

            locationReport.ExtendedReportCore = extendedReport;

            _locationReportRepository.save(locationReport);

            locationReports.Add(locationReport);

            return locationReports;
        }

        /// <summary>
        /// Compares AccOn with the cached state and updates the cache only on a real change.
        /// Example: the cache holds off at 10:00 and the packet says on at 10:05, so the cache
        /// becomes on at 10:05 and the method returns true. A second on at 10:06 returns false.
        /// </summary>
        private bool hasAccChanged(Device device, JimiProcessedData processed)
        {
            if (!processed.HasProperty<bool>("AccOn"))
            {
                return false;
            }

            var cacheKey = string.Format(IGNITION_KEY_STATUS_FORMAT, device.ID);

            var accOn = processed.Get<bool>("AccOn");

            // Server time is used only when the packet has no LocalDateTime.
            DateTime? currentTimestamp = DateTime.UtcNow;

            // prefer to use timestamp from device
            if (processed.HasProperty<DateTime>("LocalDateTime"))
            {
                currentTimestamp = processed.Get<DateTime>("LocalDateTime");
                // SpecifyKind relabels the device time as UTC without shifting its value.
                currentTimestamp = DateTime.SpecifyKind(currentTimestamp.Value, DateTimeKind.Utc);
            }

            var currentObject = new JObject();
            currentObject["status"] = accOn;
            currentObject["timestamp"] = currentTimestamp.Value;

            // The first state seen for a device is only stored, so after a cache miss the first
            // report is never treated as an ignition event.
            if (!_cache.HasKey(cacheKey))
            {
                _cache.Cache(cacheKey, currentObject);
                return false;
            }

            var lastStatus = _cache.Get<JObject>(cacheKey);

            // A packet older than the stored state is ignored and leaves the cache as it is. For a
            // stored 10:05 and an incoming 10:00, the result is false.
            if (lastStatus.Value<DateTime>("timestamp") > currentTimestamp)
            {
                return false;
            }

            // An unchanged state returns false without refreshing the stored timestamp.
            if (lastStatus.Value<bool>("status") == accOn)
            {
                return false;
            }

            _cache.Cache(cacheKey, currentObject);
            return true;
        }

        /// <summary>
        /// Builds, saves and returns one GPS report. The device's LocalDateTime is taken as UTC and
        /// converted to device-local time for DateTime_Actual.
        /// </summary>
        private List<LocationReport> saveGpsLocationPacketUtcMessage(Device device, JimiProcessedData processed, JimiReceivedData received)
        {
            var locationReports = new List<LocationReport>();

            var locationReport = new LocationReport();

            locationReport.Device_ID = device.ID;
            locationReport.DateTime_Received = DateTime.UtcNow;

            // force processed date time to utc
            var deviceTimestamp = processed.Get<DateTime>("LocalDateTime");

            locationReport.Generated_Utc = DateTime.SpecifyKind(deviceTimestamp, DateTimeKind.Utc);

            // convert utc to device timezone
            locationReport.DateTime_Actual = Helper.ConvertUtcToLocal(locationReport.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);
            // The flag is true when the packet says GPS has no fix.
            locationReport.IsOldPositionFlag = !processed.Get<bool>("GpsHasPositioned");

            var mainReport = new MainReport();

            mainReport.Latitude = processed.Get<double>("Latitude").ToString();
            mainReport.Longitude = processed.Get<double>("Longitude").ToString();
            // Scaled by 1000 so it can be compared directly with MINIMUM_SPEED_TO_CONSIDER_MOVING.
            mainReport.Speed = processed.Get<byte>("Speed") * 1000.0;

            var course = processed.Get<int>("Course");

            mainReport.Direction = Helper.degreeToDirection(course);

            // An ignition flip takes priority over motion, so the report is typed 5 or 6 even
            // while moving. Otherwise a speed above the threshold gives Moving (12), a start
            // location held by the trip check service gives Stopped (11), and anything else gives
            // Parked (13).
            if (hasAccChanged(device, processed))
            {
                var accOn = processed.Get<bool>("AccOn");
                locationReport.HeaderString = accOn ? "Ignition On" : "Ignition Off";
                locationReport.Type = accOn ? 5 : 6;
            }
            else
            {
                if (mainReport.Speed > MINIMUM_SPEED_TO_CONSIDER_MOVING)
                {
                    locationReport.HeaderString = "Moving";
                    locationReport.Type = 12;
                }
                else if (_tripReportCheckService.HasStartLocation(device.ID))
                {
                    locationReport.HeaderString = "Stopped";
                    locationReport.Type = 11;
                }
                else
                {
                    locationReport.HeaderString = "Parked";
                    locationReport.Type = 13;
                }
            }

            locationReport.MainReportCore = mainReport;

            var extendedReport = new ExtendedReport();

            mapAllPropToExtendedReport(device, processed, locationReport, extendedReport);

            locationReport.ExtendedReportCore = extendedReport;

            _locationReportRepository.save(locationReport);

            locationReports.Add(locationReport);

            return locationReports;
        }

        /// <summary>
        /// Copies each processed property into the extended report as text: primitives through
        /// ToString when not blank, strings unchanged, DateTime as yyyy-MM-dd HH:mm:ss, and other
        /// types skipped. A property that fails, including a null value whose GetType throws, is
        /// logged and the remaining properties still run.
        /// </summary>
        private void mapAllPropToExtendedReport(Device device, JimiProcessedData processed, LocationReport lr, ExtendedReport er)
        {
            foreach (var propName in processed.GetProperties())
            {
                try
                {
                    var value = processed.GetContentField(propName);

                    var valueType = value.GetType();

                    if (valueType.IsPrimitive)
                    {
                        if (!string.IsNullOrEmpty(value.ToString().Trim()))
                        {
                            er.AddData(propName, value.ToString());
                        }
                    }
                    else if (valueType == typeof(string))
                    {
                        er.AddData(propName, value);
                    }
                    else if (valueType == typeof(DateTime))
                    {
                        var dt = (DateTime)value;
                        er.AddData(propName, dt.ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Failed map prop to extended: {0}", ex.Message));
                }
            }
        }

        /// <summary>
        /// Nothing is published when no message queue is set. The try wraps the whole loop, so an
        /// exception on one report skips the rest and is only logged at Info level.
        /// </summary>
        protected override void publishLocationReports(Device device, List<LocationReport> lrs)
        {
            try
            {
                if (_mq == null)
                {
                    return;
                }
                foreach (var lr in lrs)
                {
                    _mq.PublishMessage(device, lr);
                }
            } catch (Exception ex)
            {
                _logger.Info(string.Format("Publish message failed: {0}", ex.Message));
            }
        }
        
        /// <summary>
        /// The ack comes from the received packet; a packet that returns none gets no reply.
        /// </summary>
        private void acknowledgeMessage(Device device, JimiProcessedData processed, JimiReceivedData received)
        {
            var ack = received.GetAck();

            if (ack != null)
            {
                received.Client.Send(ack);
            }
        }

        /// <summary>
        /// Reports the clients as disconnected through publishDisconnectAll and returns at once.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            publishDisconnectAll();
            return Task.CompletedTask;
        }


        /// <summary>
        /// Stops the trip check service; the null-conditional guards against the service being
        /// null.
        /// </summary>
        public void Dispose()
        {
            _tripReportCheckService?.stop();
        }
    }
}
