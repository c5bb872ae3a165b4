using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using NLog;
using System.Threading;
using System.Threading.Tasks;
using QuariVan.EFCache;
using QuariVan.EF;
using QuariVan;

namespace QuariVan
{
    /// <summary>
    /// Service that processes Queclink TCP connections and data.
    ///
    /// All inbound messages are handed to an ingress queue which is either an in-process channel (the default) or a
    /// durable message-queue for high availability. The same list of queues are shared by all of the Queclink listener ports.
    /// </summary>
    public class QueclinkWorkerService : IHostedService, IDisposable
    {
        /// <summary>
        /// Queue name passed to the factory. Every Queclink listener port feeds the queue created
        /// under this name.
        /// </summary>
        private const string INGRESS_QUEUE_NAME = "Queclink";
        private const string QUEUE_KEY_CONFIG = "QueclinkQueueKey";

        private readonly ILoggerFactory _loggerFactory;
        private readonly ITripReportCheckService _tripReportCheckService;
        private readonly IIngressQueue<QueclinkIngressMessage> _queue;
        private readonly QueclinkProcessorWorker _worker;
        private ILogger _logger;

        public QueclinkWorkerService(
            IConfiguration config,
            ICache cache,
            ILoggerFactory loggerFactory,
            IDeviceRepository deviceRepository,
            IZoneCheckService zoneCheckService,
            ISpeedCheckService speedCheckService,
            ILocationReportRepository locationReportRepository,
            IObdDtcRepository obdDtcRepository,
            IObdDiagnosticsRepository obdDiagnosticsRepository,
            IMQ mq,
            ITripReportCheckService tripReportCheckService,
            IIngressQueueFactory ingressQueueFactory)
        {
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.getLogger(this);
            _tripReportCheckService = tripReportCheckService;
            // The worker keeps the logger taken here. StartAsync later replaces _logger on this
            // service only.
            _worker = new QueclinkProcessorWorker(config, cache, _logger, deviceRepository, zoneCheckService, speedCheckService, locationReportRepository, obdDtcRepository, obdDiagnosticsRepository, mq, tripReportCheckService);

            // An unset QueclinkQueueKey reaches the factory as null, because the configuration
            // indexer returns null for a missing key.
            _queue = ingressQueueFactory.Create<QueclinkIngressMessage>(INGRESS_QUEUE_NAME, config[QUEUE_KEY_CONFIG]);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _logger = _loggerFactory.getLogger(this); //because it has changed since constructor was called
            _logger.Info("Queclink Worker Started...!");

            // Trip report checks start before the queue and stop after it, so they run for the
            // whole time packets are being processed.
            _tripReportCheckService.start();

            // Start consuming the ingress queue. All listener ports feed this same queue, so the worker
            // processes packets for a given IMEI with strict ordering regardless of the listening port.
            _queue.Start(_worker.ProcessAsync);

            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Stop the ingress queue first so no further packets are accepted, then stop the trip report checks.
            await _queue.StopAsync(cancellationToken);
            _tripReportCheckService.stop();
        }

        public void Dispose()
        {
            // Only the trip report checks are stopped here. The ingress queue is stopped only by
            // StopAsync.
            _tripReportCheckService?.stop();
        }
    }
}
