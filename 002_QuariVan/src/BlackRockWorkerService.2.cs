/*
 * Hosts the Black Rock pipeline. The constructor builds one BlackRockProcessorWorker that shares a
 * trip report check service with this service, and creates the ingress queue from a fixed name and
 * a key read from configuration. StartAsync starts the trip service and then hands the worker's
 * ProcessAsync to the queue; StopAsync awaits the queue's stop before stopping the trip service.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using NLog;
using QuariVan.EFCache;


namespace QuariVan
{
    /// <summary>
    /// Hosted service that routes Black Rock messages through the configured ingress queue and processes them.
    /// </summary>
    public class BlackRockWorkerService : IHostedService, IDisposable
    {
        private const double MIN_SPEED_FOR_MOVING = 3000;
        private const string INGRESS_QUEUE_NAME = "BlackRock";
        private const string QUEUE_KEY_CONFIG = "BlackRockIotQueueKey";

        private readonly IConfiguration _config;
        private readonly ILoggerFactory _loggerFactory;
        private readonly ITripReportCheckService _tripReportCheckService;
        private readonly IIngressQueue<BlackRockIngressMessage> _queue;
        private readonly BlackRockProcessorWorker _worker;
        private ILogger? _logger;

        public BlackRockWorkerService(
            IConfiguration config,
            ILoggerFactory loggerFactory,
            IDeviceRepositoryFactory deviceRepositoryFactory,
            ILocationReportRepository locationReportRepository,
            ICache cache,
            IMQ mq,
            ITripReportCheckServiceFactory tripReportCheckServiceFactory,
            IIngressQueueFactory ingressQueueFactory)
        {
            _config = config;
            _loggerFactory = loggerFactory;
            _tripReportCheckService = tripReportCheckServiceFactory.getTripReportCheckService(this);
            // Same value the worker uses for its own moving threshold on the scaled speed.
            _tripReportCheckService.setMinimumSpeedToConsiderMoving(3000);

            var deviceRepository = deviceRepositoryFactory.make(this);
            _worker = new BlackRockProcessorWorker(
                new BlackRockProcessor(loggerFactory),
                deviceRepository,
                locationReportRepository,
                cache,
                _tripReportCheckService,
                mq);

            // A missing configuration key yields null from IConfiguration, which is passed to the
            // factory unchanged.
            var queueKey = config[QUEUE_KEY_CONFIG];
            _queue = ingressQueueFactory.Create<BlackRockIngressMessage>(INGRESS_QUEUE_NAME, queueKey);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The logger is created only at start and stays null until then.
            _logger = _loggerFactory.getLogger(this);
            // The trip service is started before the queue can deliver any message to the worker.
            _tripReportCheckService.start();

            _queue.Start(_worker.ProcessAsync);
            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            await _queue.StopAsync(cancellationToken);
            _tripReportCheckService.stop();
        }

        public void Dispose()
        {
            // Only the trip service is stopped here; the queue is left as it is.
            _tripReportCheckService?.stop();
        }
    }
}
