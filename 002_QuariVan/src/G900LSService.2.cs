// File: backend/quarivan/G900LSService.cs
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using QuariVan.EF;
using QuariVan.EFCache;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using System.Net.Sockets;
using NLog;
using RabbitMQ.Client;
using RabbitMQ.Client.Framing;
using Newtonsoft.Json;
using Config = Microsoft.Extensions.Configuration.IConfiguration;
using Newtonsoft.Json.Linq;

namespace QuariVan
{
    public class G900LSService : TMService, IHostedService, IDisposable
    {
        /// <summary>
        /// Identifier passed to checkModemExists at start-up together with the listen port.
        /// </summary>
        const string MODEM_IMEI = "#G900LSConnector#";
        /// <summary>
        /// Speeds here are in meters per hour, so 5 km/h × 1000 = 5000.
        /// </summary>
        const int MINIMUM_SPEED_TO_CONSIDER_MOVING = 5000; //5kmh

        /// <summary>
        /// Cache key template for the last known ignition state. For example, device 42 gives
        /// "g900ls.dev_42.ign".
        /// </summary>
        const string IGNITION_KEY_STATUS_FORMAT = "g900ls.dev_{0}.ign";
        ICache _cache;

        ITMServer _server;
        ITMServerFactory _tmServerFactory;
        ILoggerFactory _loggerFactory;
        IModemRepository _modemRepository;
        IDeviceRepository _deviceRepository;
        IOutboundMessageService _outboundMessageService;
        ISpeedCheckService _speedCheckService;
        ILocationReportRepository _locationReportRepository;
        G900LSProcessor _processor;
        ITripReportCheckService _tripReportCheckService;
        /// <summary>
        /// Set in StartAsync from configuration and used when a device has no TimeZone of its own.
        /// </summary>
        string _defaultDeviceTimezone;

        public G900LSService(Config config, ICache cache, ITMServerFactory tmServerFactory, ILoggerFactory loggerFactory, IModemRepository modemRepository, IDeviceRepository deviceRepository, IOutboundMessageServiceFactory outboundMessageServiceFactory, ILocationReportRepository locationReportRepository, IMQ mq, ITripReportCheckServiceFactory tripReportCheckServiceFactory, IPublishConnectionStatus publishConnectionStatus, IDeviceRepositoryFactory deviceRepositoryFactory = null) : base(config)
        {
            _cache = cache;
            _publishConnectionStatus = publishConnectionStatus;
            _tmServerFactory = tmServerFactory;
            _loggerFactory = loggerFactory;
            _modemRepository = modemRepository;
            // If a repository factory is supplied, the repository it makes for this service
            // replaces the injected deviceRepository.
            _deviceRepository = deviceRepositoryFactory != null ? deviceRepositoryFactory.make(this) : deviceRepository;
            _outboundMessageService = outboundMessageServiceFactory.make(this);
            _locationReportRepository = locationReportRepository;
            _mq = mq;
            _processor = new G900LSProcessor(loggerFactory);
            // The trip-check service is made for this service through the factory and gets the
            // 5000 m/h moving threshold before it is started.
            _tripReportCheckService = tripReportCheckServiceFactory.getTripReportCheckService(this);
            _tripReportCheckService.setMinimumSpeedToConsiderMoving(MINIMUM_SPEED_TO_CONSIDER_MOVING);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            String port = _config["ListenPortG900LS"];
            // A missing DefaultDeviceTimezone setting falls back to "Etc/UTC".
            _defaultDeviceTimezone = _config["DefaultDeviceTimezone"] ?? "Etc/UTC";

            _modemRepository.checkModemExists(MODEM_IMEI, port, false);

            // The logger and the server are set up here, so the handlers and processData depend on
            // StartAsync having run.
            _logger = _loggerFactory.getLogger(this);
            _server = _tmServerFactory.getServer(_config, this);
            _server.GprsStarted += GprsStarted;
            _server.GprsClientConnectionAccepted += GprsClientConnectionAccepted;
            _server.GprsClientReceivedData += GprsClientReceivedData;
            _server.GprsClientDisconnected += onClientDisconnectedPublishStatus;
            _server.Start();

            _tripReportCheckService.start();
            return Task.CompletedTask;
        }


        void GprsStarted(object sender)
        {
            _logger.Info("G900LS Server Started...!");
        }

        private void GprsClientConnectionAccepted(object sender, object args)
        {
            _logger.Info("Connected!");
        }

        private void GprsClientReceivedData(object sender, TMClientReceivedData args)
        {
            var clientSource = args.Client.RemoteEndPoint.ToString();
            _logger.Info($"{clientSource} G900LS Received Raw: {args.DataString} ");
            // A single TCP read can yield several packets. NormalizeData splits them, and each
            // packet is processed in order.
            List<G900LSReceivedData> receivedList = G900LSReceivedData.NormalizeData(args);
            foreach (var received in receivedList)
                processData(received);
        }

        private void processData(G900LSReceivedData received)
        {
            G900LSProcessedData processed = (G900LSProcessedData)_processor.Process(received);

            // Protocol 1 carrying a TerminalId is the login packet. Its IMEI and Device are stored
            // on the client object, so later packets on the same connection are attributed to that
            // device.
            if (received.ProtocolNumber == 1 &&
                processed.HasProperty<string>("TerminalId")) {
                // assign IMEI and publish CONNECTED
                string imei = processed.Get<string>("TerminalId");
                received.Client.IMEI = imei;
                Device device = _deviceRepository.getOrAddDeviceIfAutoAdd(imei, EDeviceType.G900LS);
                if (device != null) { 
                    received.Client.Device = device;
                    publishConnected(received.Client, device);
                    _tripReportCheckService.AddDeviceId(device.ID);
                }
            }

            // Skip the rest step if IMEI or Device is null
            if (string.IsNullOrEmpty(received.Client.IMEI) || received.Client.Device == null) {
                return;
            }


            List<LocationReport> lrs = saveMessage(received.Client.Device, processed, received);

            // Trip checking runs after the save, so its extra report is published but is not
            // passed through saveMessage.
            checkTrip(lrs, received, processed);
           
            publishLocationReports(received.Client.Device, lrs);

            acknowledgeMessage(received.Client.Device, processed, received);
        }

        /// <summary>
        /// The check runs for each report using that report's Generated_Utc. Only the value
        /// returned for the last report is appended, and only when it is not null.
        /// </summary>
        private void checkTrip(List<LocationReport> lrs, G900LSReceivedData received, G900LSProcessedData processed)
        {
            LocationReport addedReport = null;
            foreach (LocationReport lr in lrs) {
                addedReport = _tripReportCheckService.check(received.Client.Device, lr, lr.Generated_Utc.Value);
            }
            if (addedReport != null) {
                lrs.Add(addedReport);
            }
        }

        private List<LocationReport> saveMessage(Device device, G900LSProcessedData processed, G900LSReceivedData received)
        {
            List<LocationReport> lrs = new List<LocationReport>();
            // Protocols 18 and 34 are location packets and 19 is a heartbeat. Any other protocol
            // yields an empty list, but the packet is still acknowledged.
            switch (received.ProtocolNumber)
            {
                // Location Information
                case 18: case 34:
                    var tmpLrs = saveGpsLocationPacketUtcMessage(device, processed, received);
                    lrs.AddRange(tmpLrs);
                    break;
                // Heartbeat Packet ONLY
                case 19: 
                    var addLrs = saveHeartbeatIgnitionStatus(device, processed, received);
                    if (addLrs != null) {
                        lrs.AddRange(addLrs);
                    }
                    break;
            }
            return lrs;
        }

        private List<LocationReport> saveHeartbeatIgnitionStatus(Device device, G900LSProcessedData processed, G900LSReceivedData received)
        {
            List<LocationReport> lrs = new List<LocationReport>();
            // Returning null means no report; saveMessage checks for null before adding.
            if (!processed.HasProperty<bool>("AccOn"))
            {
                return null;
            }

            // An ignition report is written only when hasAccChanged reports a real transition from
            // the cached state.
            if (!hasAccChanged(device, processed))
            {
                return null;
            }

            bool accOn = processed.Get<bool>("AccOn");

            LocationReport lr = new LocationReport();
            lr.Device_ID = device.ID;
            lr.DateTime_Received = DateTime.UtcNow;

            lr.Generated_Utc = DateTime.UtcNow;
            lr.DateTime_Actual = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);

            // Heartbeats carry no position, so the report is flagged as old and its coordinates
            // and speed stay null.
            lr.IsOldPositionFlag = true;
            MainReport mr = new MainReport();
            mr.Latitude = null;
            mr.Longitude = null;
            mr.Speed = null;

            lr.HeaderString = accOn ? "Ignition On" : "Ignition Off";
            lr.Type = accOn ? (int)(EReportType.IgnitionOn) : (int)(EReportType.IgnitionOff);
            lr.MainReportCore = mr;
            

            ExtendedReport er = new ExtendedReport();
            mapAllPropToExtendedReport(device, processed, lr, er);

            lr.ExtendedReportCore = er;
            _locationReportRepository.save(lr);
            lrs.Add(lr);
            return lrs;
        }

        private List<LocationReport> saveGpsLocationPacketUtcMessage(Device device, G900LSProcessedData processed, G900LSReceivedData received)
        {
            List<LocationReport> lrLists = new List<LocationReport>();

            LocationReport lr = new LocationReport();
            lr.Device_ID = device.ID;
            lr.DateTime_Received = DateTime.UtcNow;
            
            DateTime localTime = processed.Get<DateTime>("LocalDateTime");
            // The device's LocalDateTime value is relabeled as UTC without any shifting, then
            // converted into the device zone for DateTime_Actual.
            lr.Generated_Utc = DateTime.SpecifyKind(localTime, DateTimeKind.Utc);
            lr.DateTime_Actual = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);

            lr.IsOldPositionFlag = !processed.Get<bool>("GpsHasPositioned");
            MainReport mr = new MainReport();
            mr.Latitude = processed.Get<double>("Latitude").ToString();
            mr.Longitude = processed.Get<double>("Longitude").ToString();
            // Speed arrives as km/h in a byte and is stored in meters per hour. For example, 60
            // becomes 60000, and the maximum of 255 becomes 255000.
            mr.Speed = (processed.Get<byte>("Speed") * 1000); //km/h -> meter/hour

            int degree = processed.Get<int>("Course");
            mr.Direction = Helper.degreeToDirection(degree);

            // Any speed above zero counts as Moving here. The 5000 m/h threshold is applied only
            // inside the trip-check service.
            if (mr.Speed > 0)
            {
                lr.HeaderString = "Moving";
                lr.Type = (int)(EReportType.Moving);
            }
            else
            {
                lr.HeaderString = "Stopped";
                lr.Type = (int)(EReportType.Stop);
            }

            lr.MainReportCore = mr;

            var er = new ExtendedReport();
            mapAllPropToExtendedReport(device, processed, lr, er);
            lr.ExtendedReportCore = er;

            _locationReportRepository.save(lr);
            lrLists.Add(lr);
            return lrLists;
        }

        private void mapAllPropToExtendedReport(Device device, G900LSProcessedData processed, LocationReport lr, ExtendedReport er)
        {
            // Every processed property is copied into the extended report. Primitive values are
            // kept when they are not blank, strings are kept as they are, DateTimes are formatted
            // to seconds, and all other types are skipped.
            foreach (String prop in processed.GetProperties())
            {
                try
                {
                    var value = processed.GetContentField(prop);
                    // A null value makes GetType throw. The catch logs the error and the loop
                    // moves on to the next property.
                    Type type = value.GetType();
                    if (type.IsPrimitive)
                    {
                        if (!string.IsNullOrEmpty(value.ToString().Trim()))
                        {
                            er.AddData(prop, value.ToString());
                        }
                    }
                    else if (type == typeof(string))
                    {
                        er.AddData(prop, (string)value);
                    }
                    else if (type == typeof(DateTime))
                    {
                        var val = (DateTime)value;
                        er.AddData(prop, val.ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                }
                catch (Exception e)
                {
                    _logger.Error($"Failed map prop to extended: {e.Message}");
                }
            }
        }

        /// <summary>
        /// The override stops at the first publish failure and logs it. Reports already saved stay
        /// in the database.
        /// </summary>
        protected override void publishLocationReports(Device device, List<LocationReport> lrs)
        {
            try
            {
                // With no message queue configured, the reports stay saved but nothing is
                // published.
                if (_mq == null)
                {
                    return;
                }
                foreach (LocationReport lr in lrs)
                {
                    _mq.PublishMessage(device, lr);
                }
            }
            catch (Exception ex)
            {
                _logger.Info($"Publish message failed: {ex.Message}");
            }
        }

        private void acknowledgeMessage(Device device, G900LSProcessedData processed, G900LSReceivedData received)
        {
            // A null ack means this packet needs no reply.
            byte[] ack = received.GetAck();
            if (ack != null)
            {
                received.Client.Send(ack);
            }
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Connection status is published as disconnected before the trip-check service is
            // stopped.
            publishDisconnectAll();
            _tripReportCheckService.stop();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _tripReportCheckService?.stop();
        }

        /// <summary>
        /// Returns true only for a state change. The first status seen for a device is cached and
        /// returns false. A cached entry with a newer timestamp wins and returns false, as does an
        /// unchanged status. Otherwise the new status and time replace the cached entry.
        /// </summary>
        private bool hasAccChanged(Device device, G900LSProcessedData processed) {
            if (!processed.HasProperty<bool>("AccOn")) return false;
            var key = string.Format(IGNITION_KEY_STATUS_FORMAT, device.ID);
            bool newStatus = processed.Get<bool>("AccOn");
            DateTime? timestamp = DateTime.UtcNow;
            // Without a packet time, the receive time in UTC is used for ordering.
            if (processed.HasProperty<DateTime>("LocalDateTime")) {
                timestamp = processed.Get<DateTime>("LocalDateTime");
                timestamp = DateTime.SpecifyKind(timestamp.Value, DateTimeKind.Utc);
            }

            JObject value = new JObject();
            value["status"] = newStatus;
            value["timestamp"] = timestamp.Value;

            if (!_cache.HasKey(key))
            {
                _cache.Cache(key, value);
                return false;
            }

            var old = _cache.Get<JObject>(key);
            var oldTimestamp = ((JToken)old).Value<DateTime>("timestamp");
            // For example, with {on, 10:05} cached, a packet {off, 10:00} is ignored and the cache
            // is left as it is, while {off, 10:06} replaces the entry and returns true.
            if (oldTimestamp > timestamp.Value) return false;
            var oldStatus = ((JToken)old).Value<bool>("status");

            if (oldStatus == newStatus) return false;

            _cache.Cache(key, value);
            return true;
        }


    }

    /// <summary>
    /// Hosted service that starts the web server with the application configuration and stops it
    /// when the host shuts down.
    /// </summary>
    class HttpService : IHostedService
    {
        IConfiguration _conf;
        IWebServer _webServer;

        public HttpService(IConfiguration conf, IWebServer webServer)
        {
            _conf = conf;
            _webServer = webServer;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _webServer.Start(_conf);
            Console.WriteLine("HttpServer Start");
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _webServer.Stop();
            return Task.CompletedTask;
        }
    }
}
