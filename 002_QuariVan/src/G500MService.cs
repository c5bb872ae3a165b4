/*
 * Listens for G500M tracker packets and stores each GPS packet as a location report, adding a trip
 * report or an ignition report when one applies. Every packet that has a complete header is then
 * acked, and queued outbound messages are processed. A protocol 1 packet only records the terminal
 * id on the client connection. Later protocol 2 packets from the same client use that id as the
 * IMEI to find the device, so data arriving before it is dropped. The last known ignition state of
 * each device is cached with its timestamp, so only a newer change produces an ignition report.
 */
using System;

using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;


using QuariVan.EFCache;
using QuariVan.EF;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace QuariVan
{
    public class G500MService : TMService, IHostedService, IDisposable
    {
        ITMServer _server;
        G500MProcessor _processor;

        IDeviceRepository _deviceRepository;
        ILocationReportRepository _locationReportRepository;
        ILoggerFactory _loggerFactory;
        ITMServerFactory _tmServerFactory;
        ITripReportCheckService _tripReportCheckService;
        IOutboundMessageService _outboundMessageService;

        /// <summary>
        /// Formatted with the device id, so device 42 uses the key "IGNITION_STATUS_42".
        /// </summary>
        const string KEY_CACHE_DEVICE_IGNITION_STATUS = "IGNITION_STATUS_{0}";

        public G500MService(IConfiguration config, ILoggerFactory loggerFactory, ITMServerFactory tmServerFactory, ICache cache, IDeviceRepository deviceRepository, 
            ILocationReportRepository locationReportRepository, ITripReportCheckService tripReportCheckService, IMQ mq, IOutboundMessageServiceFactory outboundMessageServiceFactory,
            IPublishConnectionStatus publishConnectionStatus,
            IDeviceRepositoryFactory deviceRepositoryFactory = null) : base(config)
        {
            _processor = new G500MProcessor();
            _deviceRepository = deviceRepositoryFactory != null ? deviceRepositoryFactory.make(this) : deviceRepository;
            _locationReportRepository = locationReportRepository;
            _loggerFactory = loggerFactory;
            _tmServerFactory = tmServerFactory;
            _localCache = cache;
            _tripReportCheckService = tripReportCheckService;
            _mq = mq;
            // No queue name is passed here, unlike FCTTMService, which resolves one from
            // configuration.
            _outboundMessageService = outboundMessageServiceFactory.make(this);
            _publishConnectionStatus = publishConnectionStatus;

        }
        public Task StartAsync(CancellationToken cancellationToken)
        {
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

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Every device is published as disconnected before trip checks and the server stop.
            publishDisconnectAll();
            _tripReportCheckService.stop();
            _server.Stop();
            return Task.CompletedTask;
        }
        private void GprsStarted(object sender)
        {
            _logger.Info("G500M Server Started...!");
        }

        private void GprsClientConnectionAccepted(object sender, object args)
        {
            var eventArgs = (ITMClient)args;
            _logger.Info($"Connected {eventArgs.RemoteEndPoint}!");
        }

        public void Dispose()
        {
            _tripReportCheckService?.stop();
            _server?.Stop();
        }

        private void GprsClientReceivedData(object sender, TMClientReceivedData args)
        {
            var receivedData = new G500MReceivedData(args);

            // A packet too short for its header is dropped without an ack or an outbound send.
            if (!receivedData.HasCompleteHeader)
            {
                _logger.Warn($"G500M packet shorter than its header from {args.Client?.RemoteEndPoint}: {args.DataString}");
                return;
            }

            // A processing error is only logged, and the packet is still acked and its outbound
            // messages still sent.
            try
            {
                processData(sender, receivedData);
            }
            catch (Exception e)
            {
                _logger.Error($"G500M processing failed for {receivedData.Client?.RemoteEndPoint}, still acking: {e.ToString()}");
            }

            ack(sender, receivedData);
            // This also runs for protocol 1 packets, after the terminal id has just been set as
            // the client's IMEI.
            sendPendingOutboundSms(sender, receivedData);
        }

        private void processData(object sender, G500MReceivedData receivedData)
        {
            var remoteEndPoint = receivedData.Client.RemoteEndPoint.ToString();
            _logger.Info($"{remoteEndPoint} Received: {receivedData.DataString} ");

            var client = receivedData.Client;

            var processed = (G500MProcessedData)_processor.Process(receivedData);

            // A packet the processor cannot parse saves nothing but still reaches the ack in the
            // caller.
            if (processed == null || processed.ContentObject == null) return;

            // Protocol 1 only identifies the terminal; its id is kept on the client for the
            // packets that follow.
            if (receivedData.Protocol == 1)
            {
                client.IMEI = processed.Get<string>("TerminalId");
                return;
            }

            // Data on a client that has not yet identified itself has no IMEI and is ignored.
            if (string.IsNullOrEmpty(client.IMEI)) return;

            var device = _deviceRepository.getOrAddDeviceIfAutoAdd(client.IMEI, EDeviceType.RM200);
            if (device == null) return;
            // sendPendingOutboundSms publishes connected again, so a data packet publishes it
            // twice.
            publishConnected(receivedData.Client, device);

            var reports = saveToDatabase(device, processed, receivedData);

            // Also writes the raw packet to a logger named after the device id.
            LogHelper.GetLoggerForDevice(device.ID.ToString()).Info(receivedData.DataString);

            publishLocationReports(device, reports);
        }

        private void ack(object sender, G500MReceivedData args)
        {
            var ack = args.GetAck();
            // When GetAck returns null for a packet, nothing is sent back.
            if (ack != null) args.Client.Send(ack);
        }

        private void sendPendingOutboundSms(object sender, G500MReceivedData args)
        {
            var client = args.Client;
            var device = _deviceRepository.getOrAddDeviceIfAutoAdd(client.IMEI, EDeviceType.RM200);

            if (device == null || string.IsNullOrEmpty(device.IMEI)) return;
            publishConnected(args.Client, device);

            var command = new OutboundMessageCommand(device, args);
            _outboundMessageService.process(command);
        }

        private List<LocationReport> saveToDatabase(Device device, G500MProcessedData processed, G500MReceivedData received)
        {
            List<LocationReport> reports = new List<LocationReport>();

            // Only protocol 2 produces reports; any other protocol returns an empty list, and
            // nothing is saved.
            if (received.Protocol == 2)
            {
                LocationReport gpsReport = saveGpsReport(device, processed, received);
                reports.Add(gpsReport);

                // The trip check receives the server's local time, not the UTC time of the report.
                LocationReport tripReport = _tripReportCheckService.check(device, gpsReport, DateTime.Now);

                if (tripReport != null)
                    reports.Add(tripReport);
            }

            return reports;
        }

        private LocationReport saveGpsReport(Device device, G500MProcessedData processed, G500MReceivedData received)
        {
            _tripReportCheckService.AddDeviceId(device.ID);

            var lr = new LocationReport();

            lr.Device_ID = device.ID;
            lr.DateTime_Received = DateTime.UtcNow;

            // The epoch is read as seconds, so a value of 60 means one minute after the Unix
            // epoch, in UTC.
            var dt = DateTimeOffset.FromUnixTimeSeconds(processed.Get<int>("Epoch"));
            lr.Generated_Utc = dt.UtcDateTime;
            lr.DateTime_Actual = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value, device.TimeZone, UTC_TIME_ZONE);

            var mr = new MainReport();
            lr.MainReportCore = mr;

            mr.Latitude = processed.Get<decimal>("Latitude").ToString();
            mr.Longitude = processed.Get<decimal>("Longitude").ToString();

            var speed = processed.Get<int>("Speed");
            // The device speed is scaled by 1000, so 12 is stored as 12000; the speed-based report
            // type uses this scaled value.
            mr.Speed = speed * 1000;

            // A report without a GPS fix is flagged as an old position.
            lr.IsOldPositionFlag = !processed.Get<bool>("LocationStatusHasGps");

            var ignitionStatus = getIgnitionStatus(device, processed);

            // An ignition change takes priority over the speed-based type, and direction is set
            // only for a Moving report.
            if (shouldUpdateIgnitionStatus(device, ignitionStatus, lr.DateTime_Actual))
            {
                if (ignitionStatus.Value)
                {
                    lr.Type = (int)EReportType.IgnitionOn;
                }
                else
                {
                    lr.Type = (int)EReportType.IgnitionOff;
                }
            }
            else
            {
                var et = _tripReportCheckService.GetReportTypeFromSpeed(mr.Speed, lr);

                lr.Type = (int)et;

                if (et == EReportType.Moving)
                {
                    mr.Speed = speed * 1000;

                    var course = processed.Get<int>("Course");
                    mr.Direction = Helper.degreeToDirection(course);
                }
            }


            _locationReportRepository.save(lr);

            return lr;
        }

        private bool? getIgnitionStatus(Device device, G500MProcessedData processed)
        {
            // When the packet has no ignition flag, null is returned and the report type falls
            // back to speed.
            if (!processed.HasProperty<bool>("LocationStatusIsAcc")) return null;
            return processed.Get<bool>("LocationStatusIsAcc");
        }

        /// <summary>
        /// A device's first known state always yields true and is cached. An older timestamp or an
        /// unchanged status returns false and leaves the cache untouched. For example, with on
        /// cached at 10:00, off at 10:05 returns true, while on at 09:59 returns false.
        /// </summary>
        private bool shouldUpdateIgnitionStatus(Device device, bool? status, DateTime? timestamp)
        {
            if (!status.HasValue || !timestamp.HasValue) return false;

            var key = string.Format(KEY_CACHE_DEVICE_IGNITION_STATUS, device.ID);
            var hasCache = _localCache.HasKey(key);

            var newCache = new JObject();
            newCache["status"] = status.Value;
            newCache["timestamp"] = timestamp.Value;

            if (!hasCache)
            {
                _localCache.Cache(key, newCache);
                return true;
            }

            var existingCache = _localCache.Get<JObject>(key);
            // If the stored timestamp is later than the incoming one, the incoming status is
            // ignored, so late packets cannot undo a newer state.
            var existingTimeStamp = existingCache.Value<DateTime>("timestamp");

            if (existingTimeStamp > timestamp.Value) return false;

            var existingStatus = existingCache.Value<bool>("status");
            if (existingStatus == status) return false;

            _localCache.Cache(key, newCache);

            return true;
        }

        static readonly string UTC_TIME_ZONE = "Etc/UTC";
    }
}
