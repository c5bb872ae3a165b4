/*
 * Hosts the BlackRock pipeline. The constructor builds a trip-check service, a device repository,
 * the processor worker and a named ingress queue whose key comes from configuration. StartAsync
 * starts the trip service and then registers the worker's ProcessAsync as the queue consumer.
 * StopAsync awaits the queue's stop with the given token before stopping the trip service, and
 * Dispose stops the trip service as well.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using QuariVan.EF;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using NLog;
using QuariVan;

namespace QuariVan
{
    /// <summary>
    /// Background worker that drains the BlackRock ingress queue and runs the
    /// BlackRockProcessor, persistence and MQ publish logic on each message.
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

        private NLog.ILogger _logger;

        public BlackRockWorkerService(
            IConfiguration config,
            ILoggerFactory loggerFactory,
            IDeviceRepositoryFactory deviceRepositoryFactory,
            ILocationReportRepository locationReportRepository,
            EFCache.ICache cache,
            IMQ mq,
            ITripReportCheckServiceFactory tripReportCheckServiceFactory,
            IIngressQueueFactory ingressQueueFactory)
        {
            _config = config;
            _loggerFactory = loggerFactory;

            _tripReportCheckService = tripReportCheckServiceFactory.getTripReportCheckService(this);
            // 3000 matches the worker's threshold, which is applied to the parsed speed times
            // 1000.
            _tripReportCheckService.setMinimumSpeedToConsiderMoving(3000);

            var deviceRepository = deviceRepositoryFactory.make(this);
            _worker = new BlackRockProcessorWorker(
                new BlackRockProcessor(loggerFactory),
                deviceRepository,
                locationReportRepository,
                cache,
                _tripReportCheckService,
                mq
            );

            // A missing BlackRockIotQueueKey setting yields null, which is passed to the factory
            // unchanged.
            string queueKey = config[QUEUE_KEY_CONFIG];
            _queue = ingressQueueFactory.Create<BlackRockIngressMessage>(INGRESS_QUEUE_NAME, queueKey);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The logger is created at start, not in the constructor.
            _logger = _loggerFactory.getLogger(this);
            _tripReportCheckService.start();
            // Trip checking is started before the queue, so it is running when the first message
            // is processed.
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
            _tripReportCheckService?.stop();
        }
    }
}
