/*
 * Runs as a hosted service around a TMServer listener whose IP and port come from the
 * ListenIPObdTKS and ListenPortObdTKS settings. The constructor opens a local cache file, starts a
 * one-minute timer, builds the server and subscribes handlers to its start, accept, receive and
 * disconnect events. StartAsync starts the server and StopAsync calls publishDisconnectAll. The
 * start, accept and receive handlers only log.
 */
using System;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;
using NLog;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuariVan.EFCache;
using Newtonsoft.Json;

namespace QuariVan
{
    public class TKStarService : TMService, IHostedService, IDisposable
    {
        private static ILogger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Null when no system time zone has this exact standard name.
        /// </summary>
        private static TimeZoneInfo CHINA_TIME_ZONE = TimeZoneInfo.GetSystemTimeZones().Where(t => t.StandardName == "China Standard Time").FirstOrDefault();
        private const string CACHE_FILENAME = "cache_tks.db";

        private Timer _scheduledTask;
        private ITMServer _server;

        private const string MODEM_IMEI = "#OBDTKSConnector#";

        public TKStarService(IConfiguration config, IPublishConnectionStatus publishConnectionStatus) : base(config)
        {
            _config = config;
            _publishConnectionStatus = publishConnectionStatus;
            _mq = new MQ(config);

            // Both calls use the same file name, so they address one cache file.
            CacheCoreContext.EnsureCreated(CACHE_FILENAME);
            _localCache = new LocalCache(CACHE_FILENAME);

            // The due time of 0 fires the first tick at once, then every 60,000 ms, already from
            // construction rather than from StartAsync.
            _scheduledTask = new Timer(ScheduledTask, null, 0, 60 * 1000);

            string ip = config["ListenIPObdTKS"];
            var portString = config["ListenPortObdTKS"];
            // int.Parse throws when the port setting is missing or not an integer, so the service
            // cannot be constructed.
            _server = new TMServer(ip, int.Parse(portString));
            _server.GprsStarted += GprsStarted;
            _server.GprsClientConnectionAccepted += GprsClientConnectionAccepted;
            _server.GprsClientReceivedData += GprsClientReceivedData;
            _server.GprsClientDisconnected += onClientDisconnectedPublishStatus;

            DbHelper.checkModemExists(MODEM_IMEI, portString, false);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _server.Start();
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            publishDisconnectAll();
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
            // Every received payload is logged in full as text.
            logger.Info($"Received: {args.DataString}");
        }

        private void ScheduledTask(object state)
        {
        }
    }
}
