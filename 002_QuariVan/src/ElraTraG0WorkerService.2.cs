/*
 * Runs as a hosted consumer of the ElraTraG0 ingress queue that ElraTraG0IngressService fills,
 * opening it with the same name and key setting. It owns the trip report check service that
 * ElraTraG0ProcessorWorker uses, sets that service's moving threshold, and hands the worker's
 * ProcessAsync to the queue on start.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using QuariVan.EFCache;

namespace QuariVan
{
    public class ElraTraG0WorkerService : IHostedService, IDisposable
    {
        private const int MINIMUM_SPEED_TO_CONSIDER_MOVING = 5000; // 5 km/h in metres/hour
        private const string INGRESS_QUEUE_NAME = "ElraTraG0";
        private const string QUEUE_KEY_CONFIG = "ElraTraG0ServiceQueueKey";

        private readonly IConfiguration _config;
        private readonly ILoggerFactory _loggerFactory;
        private readonly ITripReportCheckService _tripReportCheckService;
        private readonly IIngressQueue<ElraTraG0IngressMessage> _queue;
        private readonly ElraTraG0ProcessorWorker _worker;
        private NLog.ILogger _logger;

        public ElraTraG0WorkerService(
            IConfiguration config,
            ILoggerFactory loggerFactory,
            ICache cache,
            IDeviceRepositoryFactory deviceRepositoryFactory,
            ILocationReportRepository locationReportRepository,
            IMQ mq,
            ITripReportCheckServiceFactory tripReportCheckServiceFactory,
            IIgnitionPeriodService ignitionPeriodService,
            IIngressQueueFactory ingressQueueFactory)
        {
            _config = config;
            _loggerFactory = loggerFactory;

            var deviceRepository = deviceRepositoryFactory.make(this);

            _tripReportCheckService = tripReportCheckServiceFactory.getTripReportCheckService(this);
            // Set before the service is handed to the worker or started.
            _tripReportCheckService.setMinimumSpeedToConsiderMoving(MINIMUM_SPEED_TO_CONSIDER_MOVING);

            // A missing or unparsable setting leaves the flag false, and only a value that parses
            // as true makes every message fail.
            bool.TryParse(config["ElraTraG0ForceProcessingError"], out var forceProcessingError);
            _worker = new ElraTraG0ProcessorWorker(
                new ElraTraG0Processor(),
                deviceRepository,
                locationReportRepository,
                cache,
                _tripReportCheckService,
                ignitionPeriodService,
                mq,
                forceProcessingError);

            string queueKey = config[QUEUE_KEY_CONFIG];
            _queue = ingressQueueFactory.Create<ElraTraG0IngressMessage>(INGRESS_QUEUE_NAME, queueKey);
        }

        public Task StartAsync(System.Threading.CancellationToken cancellationToken)
        {
            _logger = _loggerFactory.getLogger(this);

            // Trip checks start before the queue begins delivering the messages that use them.
            _tripReportCheckService.start();
            _queue.Start(_worker.ProcessAsync);

            return Task.CompletedTask;
        }

        public async Task StopAsync(System.Threading.CancellationToken cancellationToken)
        {
            // The queue stop is awaited before the trip report check service is stopped, which
            // reverses the order used in StartAsync.
            await _queue.StopAsync(cancellationToken);
            _tripReportCheckService.stop();
        }

        public void Dispose()
        {
            // Stops the trip report check service even when StopAsync never ran.
            _tripReportCheckService?.stop();
        }
    }
}
