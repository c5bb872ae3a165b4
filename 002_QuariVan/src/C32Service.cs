/*
 * Accepts C32 tracker connections on the configured port and handles each received frame inline on
 * the receive callback. The frame is decoded by C32Processor, then the device is looked up or
 * auto-added by IMEI and a connected status is published. Location frames become a saved
 * LocationReport that runs through trip, distance and speed checks. Every frame then goes to
 * outbound message handling, and login or status frames are answered last. StartAsync must run
 * before any frame arrives because it creates the logger and the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using QuariVan.EF;
using QuariVan.EFCache;
using Device = QuariVan.EF.Device;

namespace QuariVan
{
    public class C32Service : TMService, IHostedService, IDisposable
    {
        private ILoggerFactory _loggerFactory;
        private C32Processor _c32Processor;
        private ITMServerFactory _tmServerFactory;
        private ITMServer _server;
        private IDeviceRepository _deviceRepository;
        private ITripReportCheckService _tripReportCheckService;
        private IModemRepository _modemRepository;
        private IOutboundMessageService _outboundMessageService;
        private ILocationReportRepository _locationReportRepository;
          
        /// <summary>
        /// Identifier registered with the modem repository, together with the listen port, when the
        /// service starts.
        /// </summary>
        private const string MODEM_IMEI = "#C32Connector#";
        private const string UTC_TIME_ZONE = "Etc/UTC";
        /// <summary>
        /// Compared with the speed after the frame's byte is multiplied by 1000. A raw value of 1
        /// (1000) still counts as not moving, and 2 (2000) is the first that counts as moving.
        /// </summary>
        private const double MIN_SPEED_FOR_MOVING = 1000;

        public C32Service(
            Microsoft.Extensions.Configuration.IConfiguration config,
            ILoggerFactory loggerFactory,
            ITMServerFactory tmServerFactory,
            IDeviceRepository deviceRepository,
            ITripReportCheckService tripReportCheckService,
            IModemRepository modemRepository,
            IOutboundMessageServiceFactory outboundMessageServiceFactory,
            IMQ mq,
            ILocationReportRepository locationReportRepository,
            ICache cache,
            IPublishConnectionStatus publishConnectionStatus,
            IDeviceRepositoryFactory deviceRepositoryFactory = null)
            :base(config)
        {
            _loggerFactory = loggerFactory;
            _c32Processor = new C32Processor(loggerFactory);
            _tmServerFactory = tmServerFactory;
            // When a repository factory is supplied, the repository it makes for this service
            // replaces the injected deviceRepository.
            _deviceRepository = deviceRepositoryFactory != null ? deviceRepositoryFactory.make(this) : deviceRepository;
            _tripReportCheckService = tripReportCheckService;
            _modemRepository = modemRepository;
            _outboundMessageService = outboundMessageServiceFactory.make(this);
            // _mq, _localCache and _publishConnectionStatus are inherited from TMService; this
            // class only assigns them.
            this._mq = mq;
            _locationReportRepository = locationReportRepository;
            _localCache = cache;
            _publishConnectionStatus = publishConnectionStatus;
        }

        private void GprsStarted(object sender)
        {
            _logger.Info("C32 Server Started...!");
        }

        private void GprsClientConnectionAccepted(object sender, object args)
        {
            _logger.Info("Connected!");
        }

        private void GprsClientReceivedData(object sender, TMClientReceivedData args)
        {

            string remoteEndPoint = args.Client.RemoteEndPoint.ToString();

            _logger.Info(string.Format("{0} Received Raw: {1} ", remoteEndPoint, args.DataString));

            var receivedData = new C32ReceivedData(args);
            // Decoding runs before the device lookup, so frames from devices that are then
            // rejected are still parsed.
            var processed = (C32ProcessedData) _c32Processor.Process(receivedData);
             
            var device = _deviceRepository.getOrAddDeviceIfAutoAdd(receivedData.Client.IMEI, EDeviceType.C32);
            // When no device comes back for the IMEI, the frame is dropped with no processing and
            // no acknowledgement, so that device never receives a login reply.
            if (device == null)
            {
                return;
            }

            //publish device connected
            this.publishConnected(receivedData.Client, device);

            // Reports are saved and checked before the acknowledgement is sent, so the reply waits
            // on database work, and an exception here means no reply for the frame.
            processData(receivedData, processed, device);

            ack(receivedData, processed, device);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            string port = this._config["ListenPortC32"];
            _modemRepository.checkModemExists(MODEM_IMEI, port, false);

            // Initialize Logger
            _logger = _loggerFactory.getLogger(this);

            _server = _tmServerFactory.getServer(_config, this);

            // Handlers are attached before Start, so events raised once the server is running
            // reach them.
            _server.GprsStarted += GprsStarted;
            _server.GprsClientConnectionAccepted += GprsClientConnectionAccepted;
            _server.GprsClientReceivedData += GprsClientReceivedData;
            _server.GprsClientDisconnected += onClientDisconnectedPublishStatus;

            _server.Start();

            // The trip report check service starts after the server, and StopAsync stops it before
            // the server.
            _tripReportCheckService.start();
  
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Disconnect statuses are published while the server is still running, before anything
            // is stopped.
            publishDisconnectAll();

            _tripReportCheckService.stop();

            _server.Stop();

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // The null-conditional calls let Dispose run even when StartAsync never created the
            // server.
            _tripReportCheckService?.stop();

            _server?.Stop();
        }

        private void processData(C32ReceivedData args, C32ProcessedData processed, Device device)
        {
            List<LocationReport> lrs = null;
            // Only location data frames produce location reports; all other protocol numbers
            // go straight to outbound message handling.
            if (processed.ProtocolNumber == C32Constants.PROTOCOL_LOCATION_DATA)
            {
                lrs = processLocationData(args, processed, device);
            }
            // lrs stays null for non-location frames, so the checks and publishing run only when a
            // report was built.
            if (lrs != null && lrs.Count > 0)
            {
                // Checks run before publishing because deviceReportCheck may append a trip report
                // to lrs, which is then published together with the location report.
                deviceReportCheck(device, lrs);

                publishLocationReports(device, lrs);
            }
            // Every frame, location or not, reaches the outbound message service with its device
            // and raw data.
            var outboundMessageCommand = new OutboundMessageCommand(device, args);
            _outboundMessageService.process(outboundMessageCommand);
        }

        /// <summary>
        /// Builds exactly one report per location frame, saves it, and returns it in a one-element
        /// list.
        /// </summary>
        private List<LocationReport> processLocationData(C32ReceivedData args, C32ProcessedData processed, Device device)
        {
            var ret = new List<LocationReport>();
            var lr = new LocationReport();

            lr.Device_ID = device.ID;
            lr.DateTime_Received = DateTime.UtcNow;

            lr.Generated_Utc = processed.Get<DateTime>("ReportDate");
            // Generated_Utc holds the frame's UTC time, and DateTime_Actual is that time converted
            // into the device's time zone.
            lr.DateTime_Actual = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value, device.TimeZone, UTC_TIME_ZONE);

            var mr = new MainReport();

            double speed = processed.Get<byte>("speed") * 1000;
            // Speeds at or below MIN_SPEED_FOR_MOVING are stored as null, and the type choice
            // below tests for that null.
            mr.Speed = speed > MIN_SPEED_FOR_MOVING ? (double?)speed : null;
            mr.Latitude = processed.Get<double>("Latitude").ToString();
            mr.Longitude = processed.Get<double>("Longitude").ToString();

            double angle = processed.Get<double>("AngleDirection");

            mr.Direction = Helper.degreeToDirection((int)angle);

            // A frame without a GPS fix is marked as an old position.
            lr.IsOldPositionFlag = !processed.Get<bool>("HasGpsPosition");

            lr.MainReportCore = mr;

            Console.WriteLine("Type");

            // Moving when the speed survived the threshold. Otherwise the report is Stopped when
            // the device already has a start location, and Parked when it has none.
            if (mr.Speed != null && mr.Speed > MIN_SPEED_FOR_MOVING)
            {
                Console.WriteLine("Type Moving");
                lr.Type = (int)LocationReportEnumType.Moving;
            }
            else
            {
                if (hasStartLocation(device.ID))
                {
                    Console.WriteLine("Type Stopped");
                    lr.Type = (int)LocationReportEnumType.Stopped;
                }
                else
                {
                    Console.WriteLine("Type Parked");
                    lr.Type = (int)LocationReportEnumType.Parked;
                }
            }

            // Saved before deviceReportCheck works on it.
            _locationReportRepository.save(lr);

            ret.Add(lr);

            return ret;
        }

        /// <summary>
        /// Only the first report in the list is examined, which for processLocationData is its
        /// single report. With a start location, distance, idle time, total speed and max speed are
        /// computed and any trip report is appended to lrs. Without one, the report is checked as a
        /// possible start location. The last-reports check runs in both cases.
        /// </summary>
        private void deviceReportCheck(Device device, List<LocationReport> lrs)
        {
            LocationReport lr = null;
            lr = lrs.FirstOrDefault();
            if (lr != null && hasStartLocation(lr.Device_ID))
            {
                doComputeDistanceFromLastLocationReport(lr);
                doComputeIdleTimeFromLastLocationReport(lr);
                doComputeTotalSpeed(lr);
                doCheckMaxSpeed(lr);

                // Passes the local clock time from DateTime.Now, not the report's own time.
                LocationReport tripReport = doCheckAndUpdateTripReport(device, lr, DateTime.Now);
                if (tripReport != null)
                {
                    lrs.Add(tripReport);
                }
            }
            else if (lr != null)
            {
                doCheckStartLocation(lr);
            }

            if (lr != null)
            {
                doCheckLastReports(lr);
            }


        }

        private void ack(C32ReceivedData args, C32ProcessedData processed, Device device)
        {
        
            // Only login and status information frames get a reply; every other protocol is left
            // unacknowledged.
            if (processed.ProtocolNumber != C32Constants.PROTOCOL_LOGIN_MESSAGE
                && processed.ProtocolNumber != C32Constants.PROTOCOL_STATUS_INFORMATION)
            {
                return;
            }

            // The reply bytes are built from the decoded frame and are sent back on the same
            // client connection.
            var packet = processed.GetResponse();
            args.Client.Send(packet);
        }


    }

  
}
