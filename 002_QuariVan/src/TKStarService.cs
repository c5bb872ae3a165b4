/*
 * Accepts TCP connections from OBD adapters and ties each received packet to a device so its
 * connection status can be published and its raw data logged per device. The constructor opens the
 * local cache, starts a one-minute timer, builds the listener, wires its events and records the
 * modem entry. StartAsync only starts the listener. StopAsync publishes every connection as
 * disconnected before stopping it.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuariVan.EFCache;
using NLog;

namespace QuariVan
{
    /// <summary>
    /// TKS listens for connections from TKStar OBD Adapters
    /// </summary>
    public class TKStarService : TMService, IHostedService, IDisposable
    {
        static private ILogger logger = LogManager.GetCurrentClassLogger();
        const string CACHE_FILENAME = "cache_tks.db";

        /// <summary>
        /// FirstOrDefault leaves this null when no installed time zone has that standard name.
        /// </summary>
        static TimeZoneInfo CHINA_TIME_ZONE = TimeZoneInfo.GetSystemTimeZones().Where(t => t.StandardName == "China Standard Time").FirstOrDefault();

        System.Threading.Timer _scheduledTask;
        ITMServer _server;
        IDeviceRepository _deviceRepository;

        private const string MODEM_IMEI = "#OBDTKSConnector#";

        /// <summary>
        /// Create the TKStar service
        /// </summary>
        public TKStarService(IConfiguration config, IPublishConnectionStatus publishConnectionStatus, IDeviceRepository deviceRepository) : base(config)
        {
            _config = config;
            _deviceRepository = deviceRepository;
            _publishConnectionStatus = publishConnectionStatus;
            _mq = new MQ(config);

            // The cache database file must exist before LocalCache opens it.
            CacheCoreContext.EnsureCreated(CACHE_FILENAME);
            _localCache = new LocalCache(CACHE_FILENAME);
            // A due time of 0 runs ScheduledTask at once, then every 60000 ms, which is once a
            // minute.
            _scheduledTask = new Timer(ScheduledTask, null, 0, 60000);

            string listenIP = config["ListenIPObdTKS"];
            string portString = config["ListenPortObdTKS"];

            // int.Parse throws when the port setting is missing or not numeric, so the service
            // fails to construct.
            _server = new TMServer(listenIP, int.Parse(portString));
            _server.GprsStarted += GprsStarted;
            _server.GprsClientConnectionAccepted += GprsClientConnectionAccepted;
            _server.GprsClientReceivedData += GprsClientReceivedData;
            _server.GprsClientDisconnected += onClientDisconnectedPublishStatus;
            // Records the modem entry for this connector against the listen port.
            DbHelper.checkModemExists(MODEM_IMEI, portString, false);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Start the server...
            _server.Start();
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Publish all this pod's connections as disconnected.
            publishDisconnectAll();
            // Disconnections are published first, while the held connections are still known.
            _server.Stop();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }

        private void GprsStarted(object sender)
        {
            logger.Info("OBDTKS Server Started...!");
        }

        private void GprsClientConnectionAccepted(object sender, object args)
        {
            logger.Info("Connected!");
        }

        private void GprsClientReceivedData(object sender, TMClientReceivedData args)
        {
            logger.Info("Received: " + args.DataString);

            // The device id of "[FW*DeviceID*Length*Content]" ties the connection and the device log to a device.
            var m = System.Text.RegularExpressions.Regex.Match(System.Text.Encoding.ASCII.GetString(args.Data), TKStarProcessor.PAYLOAD_PATTERN);
            // A packet that does not match the pattern is skipped without a lookup, so no
            // connection is published and no device log entry is written.
            var device = m.Success ? _deviceRepository.getOrAddDeviceIfAutoAdd(m.Groups["DeviceID"].Value, EDeviceType.OBD) : null;
            if (device == null) return;
            publishConnected(args.Client, device);
            // Each device gets its own log, keyed by its database ID.
            LogHelper.GetLoggerForDevice(device.ID.ToString()).Info(args.DataString);
        }

        private void ScheduledTask(object state)
        {
        }
    }
}
