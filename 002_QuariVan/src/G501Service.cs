/*
 * Runs the G501 tracker listener as a hosted service and turns each received message into saved
 * and published location reports. StartAsync builds the logger, hands it to the processor, gets a
 * server from the factory, wires the event handlers and then starts the server and the trip-check
 * service. Each data event becomes a G501ReceivedData and goes through processData: processor,
 * device lookup, connection publish, trip-service registration, database save, queue publish and
 * finally the acknowledgement. The handlers use _logger and _server, which are only set in
 * StartAsync, so StartAsync must run before any data arrives.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using QuariVan.EF;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using System.Net.Sockets;
using NLog;
using RabbitMQ.Client;
using RabbitMQ.Client.Framing;
using Config = Microsoft.Extensions.Configuration.IConfiguration;

namespace QuariVan
{
    public class G501Service : TMService, IHostedService, IDisposable
    {
        ITMServer _server;
        G501Processor _processor;
        IDeviceRepository _deviceRepository;
        ILocationReportRepository _locationReportRepository;
        ILoggerFactory _loggerFactory;
        ITMServerFactory _tmServerFactory;
        ITripReportCheckService _tripReportCheckService;

        public G501Service(Config config, ILoggerFactory loggerFactory, ITMServerFactory tmServerFactory, EFCache.ICache cache, IDeviceRepository deviceRepository, ILocationReportRepository locationReportRepository, ITripReportCheckService tripReportCheckService, IMQ mq, IPublishConnectionStatus publishConnectionStatus) : base(config)
        {
            // The processor exists from construction, but it has no logger until StartAsync calls
            // setLogger.
            _processor = new G501Processor();
            _deviceRepository = deviceRepository;
            _locationReportRepository = locationReportRepository;
            _loggerFactory = loggerFactory;
            _tmServerFactory = tmServerFactory;
            // _localCache, _mq and _publishConnectionStatus are not declared in this class, so
            // they are base-class fields used by the inherited publish helpers.
            _localCache = cache;
            _tripReportCheckService = tripReportCheckService;
            _mq = mq;
            _publishConnectionStatus = publishConnectionStatus;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The logger is created before the server starts, because every handler below logs
            // through _logger.
            _logger = _loggerFactory.getLogger(this);
            _processor.setLogger(_logger);
            _server = _tmServerFactory.getServer(_config, this);
            // Handlers are attached before Start so that no connection or data event is raised
            // without a listener.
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
            // Disconnect status is published for all clients while the server is still running,
            // and only then is the server stopped.
            publishDisconnectAll();
            _tripReportCheckService.stop();
            _server.Stop();
            return Task.CompletedTask;
        }



        void GprsStarted(object sender)
        {
            _logger.Info("G501 Server Started...!");
        }

        private void GprsClientConnectionAccepted(object sender, object args)
        {
            var client = (ITMClient)args;
            _logger.Info($"Connected {client.RemoteEndPoint}!");
        }

        private void GprsClientReceivedData(object sender, TMClientReceivedData args)
        {
            var clientSource = args.Client.RemoteEndPoint.ToString();
            _logger.Info($"{clientSource} Received: {args.DataString} ");
            var received = new G501ReceivedData(args);
            processData(sender, received);
        }

        public void Dispose()
        {
            // The null-conditional calls let Dispose run even if StartAsync never ran and _server
            // was never assigned.
            _tripReportCheckService?.stop();
            _server?.Stop();
        }

        private void processData(object sender, G501ReceivedData args)
        {
            var processed = (G501ProcessedData)_processor.Process(args);

            Device device = _deviceRepository.getOrAddDeviceIfAutoAdd(args.MobileNoStr, EDeviceType.G501);
            // An unknown device that is not auto-added ends processing here, so nothing is saved
            // or published and no acknowledgement is sent.
            if (device == null) return;
            publishConnected(args.Client, device);
            // Registering the device ID puts it into the set the trip-check service tracks between
            // messages.
            _tripReportCheckService.AddDeviceId(device.ID);

            List<LocationReport> lrs = saveToDatabase(device, processed, args);
            publishLocationReports(device, lrs);
            // The acknowledgement is sent only after the save and the publish; a null ack means
            // this message type needs no reply.
            byte[] ack = args.GetAck();
            if (ack != null)
            {
                args.Client.Send(ack);
            }
        }

        /// <summary>
        /// Fallback zone passed to ConvertUtcToLocal for devices that have no TimeZone of their
        /// own.
        /// </summary>
        static readonly string UTC_TIME_ZONE = "Etc/UTC";

        private List<LocationReport> saveToDatabase(Device device, G501ProcessedData processed, G501ReceivedData received)
        {

            List<LocationReport> lrs = new List<LocationReport>();
            // The message ID is compared as a hex string. Login messages give one handshake report
            // and position messages give a position report plus an optional trip report. Any other
            // ID returns an empty list, so nothing is saved or published, but processData still
            // sends the ack.
            if (received.GetMessageIdStr() == Helper.BytesToHex(G501ReceivedData.MESSAGE_ID_TRACKER_LOGIN))
            {
                LocationReport lr = saveLoginReport(device, processed, received);
                lrs.Add(lr);
            }
            else if (received.GetMessageIdStr() == Helper.BytesToHex(G501ReceivedData.MESSAGE_ID_POSITION_MESSAGE))
            {
                LocationReport lr = savePositionReport(device, processed, received);
                lrs.Add(lr);
                // The trip check uses local server time (DateTime.Now), while the reports
                // themselves carry UTC timestamps.
                LocationReport tripReport = _tripReportCheckService.check(device, lr, DateTime.Now);
                if (tripReport != null)
                    lrs.Add(tripReport);
            }
            return lrs;
        }

        private LocationReport saveLoginReport(Device device, G501ProcessedData processed, G501ReceivedData received)
        {
            LocationReport lr = new LocationReport();
            lr.Device_ID = device.ID;
            lr.Type = (int)EReportType.Handshake;
            lr.HeaderString = "Login Data";
            lr.DateTime_Received = DateTime.UtcNow;
            lr.Generated_Utc = DateTime.UtcNow;
            // Generated_Utc is converted into the device's time zone. For example, 12:00 UTC for a
            // device set to a UTC+2 zone is stored as 14:00.
            lr.DateTime_Actual = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value, device.TimeZone, UTC_TIME_ZONE);

            InfoReport ir = new InfoReport();
            ir.Info_Details = "Handshake requested";
            lr.InfoReportCore = ir;

            _locationReportRepository.save(lr);
            return lr;
        }

        private LocationReport savePositionReport(Device device, G501ProcessedData processed, G501ReceivedData received)
        {
            LocationReport lr = new LocationReport();
            MainReport mr = new MainReport();
            lr.MainReportCore = mr;
            lr.Device_ID = device.ID;

            lr.DateTime_Received = DateTime.UtcNow;
            // A position without a GPS fix is stored and flagged as old.
            lr.IsOldPositionFlag = !processed.Get<bool>("StatusFlagGpsFix");
            lr.Generated_Utc = DateTime.UtcNow;

            // The device timestamp is used only when the packet has a SpeedMeters value; otherwise
            // the receive time stands in.
            if (processed.HasProperty<double>("SpeedMeters"))
            {
                lr.DateTime_Actual = processed.Get<DateTime>("DateTime");
            }
            else
            {
                lr.DateTime_Actual = DateTime.UtcNow;
            }

            // Speed defaults to 0 when the packet has none, which is passed to the trip service's
            // speed classification.
            double speedMeters = 0;

            if (processed.HasProperty<double>("SpeedMeters"))
            {
                speedMeters = processed.Get<double>("SpeedMeters");
            }

            var reportType = _tripReportCheckService.GetReportTypeFromSpeed(speedMeters, lr);

            lr.Type = (int)reportType;

            // Speed and direction are filled only for Moving reports; other report types leave
            // them unset.
            if (reportType == EReportType.Moving)
            {
                mr.Speed = speedMeters;

                int degree = processed.Get<int>("Direction");
                mr.Direction = Helper.degreeToDirection(degree);
            }

            double _lat = processed.Get<double>("Latitude");
            double _long = processed.Get<double>("Longitude");
            // The hemisphere flags set the sign. For example, latitude 33.9 with the south flag
            // set is stored as -33.9.
            if (processed.Get<bool>("StatusFlagSouthLatitude"))
            {
                _lat *= -1;
            }
            if (processed.Get<bool>("StatusFlagWestLongitude"))
            {
                _long *= -1;
            }

            // Coordinates are stored as strings formatted by double.ToString with the current
            // culture.
            mr.Latitude = _lat.ToString();
            mr.Longitude = _long.ToString();


            _locationReportRepository.save(lr);

            return lr;
        }

    }
}
