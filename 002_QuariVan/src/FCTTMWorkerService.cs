/*
 * Runs FCTTM packet processing from an ingress queue rather than a listening socket. Messages
 * arriving on the queue named "FCTTM" go to FCTTMProcessorWorker.ProcessAsync, the same worker
 * type FCTTMService uses for parsing and saving. Trip-report checks start before the queue
 * consumer, and on StopAsync they stop only after the queue's StopAsync completes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using QuariVan.EF;
using QuariVan.EFCache;
using NLog;

namespace QuariVan
{
    public class FCTTMWorkerService : IHostedService, IDisposable
    {
        private const string INGRESS_QUEUE_NAME = "FCTTM";
        private const string QUEUE_KEY_CONFIG = "FCTTMQueueKey";

        private readonly ILoggerFactory _loggerFactory;
        private readonly ITripReportCheckService _tripReportCheckService;
        private readonly IIngressQueue<FCTTMIngressMessage> _queue;
        private readonly FCTTMProcessorWorker _worker;
        private NLog.ILogger _logger;

        public FCTTMWorkerService(
            IConfiguration config,
            ILoggerFactory loggerFactory,
            IDeviceRepositoryFactory deviceRepositoryFactory,
            ILocationReportRepository locationReportRepository,
            ICache cache,
            IMQ mq,
            IControlCenterRepository controlCenterRepository,
            ITramigoFwOtaManager tramigoFwOtaManager,
            ITripReportCheckServiceFactory tripReportCheckServiceFactory,
            IIngressQueueFactory ingressQueueFactory)
        {
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.getLogger(this);

            _tripReportCheckService = tripReportCheckServiceFactory.getTripReportCheckService(this);
            // Matches the threshold FCTTMService sets, so both paths classify movement alike.
            _tripReportCheckService.setMinimumSpeedToConsiderMoving(5000);

            var deviceRepository = deviceRepositoryFactory.make(this);

            _worker = new FCTTMProcessorWorker(
                config, locationReportRepository, cache, deviceRepository,
                _tripReportCheckService, controlCenterRepository, tramigoFwOtaManager, mq, _logger);

            // The queue key comes from the "FCTTMQueueKey" setting and may be null if it is not
            // configured.
            _queue = ingressQueueFactory.Create<FCTTMIngressMessage>(INGRESS_QUEUE_NAME, config[QUEUE_KEY_CONFIG]);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The logger is fetched again on start, replacing the one the worker got in the
            // constructor.
            _logger = _loggerFactory.getLogger(this);
            _logger.Info("FCTTM Worker Started...!");

            _tripReportCheckService.start();
            // Trip checks are already running when the first queued message reaches the worker.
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
            // Dispose only stops trip checks; the queue is stopped in StopAsync.
            _tripReportCheckService?.stop();
        }
    }
}
