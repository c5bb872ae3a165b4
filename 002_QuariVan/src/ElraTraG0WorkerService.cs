/*
 * Hosts the ElraTraG0 worker by building an ElraTraG0ProcessorWorker with its own device
 * repository and trip report check service. The worker is bound to the queue that
 * ElraTraG0IngressService fills. StartAsync starts the trip service before the queue, so the
 * service is running when the first message arrives. StopAsync reverses that order: it stops and
 * awaits the queue, then stops the trip service.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

using NLog;

using QuariVan.EF;
using QuariVan.EFCache;

namespace QuariVan
{
    public class ElraTraG0WorkerService : IHostedService, IDisposable
    {
        /// <summary>
        /// Set on the trip service before it starts. The worker stores Speed as SpeedKph × 1000,
        /// and on that scale 5000 matches a SpeedKph of 5.
        /// </summary>
        private const int MINIMUM_SPEED_TO_CONSIDER_MOVING = 5000;
        private const string INGRESS_QUEUE_NAME = "ElraTraG0";
        /// <summary>
        /// Must match ElraTraG0IngressService, which enqueues using the same queue name and key
        /// setting.
        /// </summary>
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
            // The trip service is made for this instance and shared with the worker, which
            // registers devices with it and runs checks through it.
            _tripReportCheckService = tripReportCheckServiceFactory.getTripReportCheckService(this);
            _tripReportCheckService.setMinimumSpeedToConsiderMoving(MINIMUM_SPEED_TO_CONSIDER_MOVING);

            // A missing or unparseable setting leaves the flag false.
            bool.TryParse(config["ElraTraG0ForceProcessingError"], out bool forceProcessingError);
            _worker = new ElraTraG0ProcessorWorker(
                new ElraTraG0Processor(),
                deviceRepository,
                locationReportRepository,
                cache,
                _tripReportCheckService,
                ignitionPeriodService,
                mq,
                forceProcessingError);

            var queueKey = config[QUEUE_KEY_CONFIG];
            // The queue name and key setting match ElraTraG0IngressService, so this service drains
            // what ingress enqueues.
            _queue = ingressQueueFactory.Create<ElraTraG0IngressMessage>(INGRESS_QUEUE_NAME, queueKey);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The logger is created only here, so it is null until the host starts the service.
            _logger = _loggerFactory.getLogger(this);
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
            // On a normal shutdown this runs after StopAsync, so stop is called twice.
            _tripReportCheckService?.stop();
        }
    }
}
