/*
 * Runs Nemo packet processing without a listener. It builds a NemoProcessorWorker with its own
 * device repository and trip check service, and drains the ingress queue named Nemo into the
 * worker's ProcessAsync. The queue name and config key are the same ones NemoIngressService
 * enqueues to, which is how the two services connect. StartAsync starts the trip check service
 * before the queue, and StopAsync stops the queue first and then the trip check service.
 */
using Microsoft.Extensions.Configuration;
using NLog;
using System;
using System.Threading;
using System.Threading.Tasks;
using QuariVan.EFCache;

namespace QuariVan
{
    // The Nemo internal worker. Owns a NemoProcessorWorker fed from a buffered ingress queue.
    // No listener - the ingress side enqueues, this dequeues and processes.
    public class NemoWorkerService : Microsoft.Extensions.Hosting.IHostedService, IDisposable
    {
        private const string INGRESS_QUEUE_NAME = "Nemo";
        private const string QUEUE_KEY_CONFIG = "NemoQueueKey";

        private readonly TMShared.ILoggerFactory _loggerFactory;
        private readonly ITripReportCheckService _tripReportCheckService;
        private readonly IIngressQueue<FCTTMIngressMessage> _queue;
        private readonly NemoProcessorWorker _worker;

        private NLog.ILogger _logger;

        public NemoWorkerService(Microsoft.Extensions.Configuration.IConfiguration config,
            TMShared.ILoggerFactory loggerFactory,
            IDeviceRepositoryFactory deviceRepositoryFactory,
            ILocationReportRepository locationReportRepository,
            QuariVan.EFCache.ICache cache,
            IMQ mq,
            IControlCenterRepository controlCenterRepository,
            IPelvotraFwOtaManager pelvotraFwOtaManager,
            ITripReportCheckServiceFactory tripReportCheckServiceFactory,
            TMShared.IPublishConnectionStatus publishConnectionStatus,
            IIngressQueueFactory ingressQueueFactory)
        {
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.getLogger(this);

            _tripReportCheckService = tripReportCheckServiceFactory.getTripReportCheckService(this);
            // Uses the same moving threshold, 5000, as the Jimi service.
            _tripReportCheckService.setMinimumSpeedToConsiderMoving(5000);

            // The device repository is made through the factory for this service, not injected
            // directly.
            TMShared.IDeviceRepository deviceRepository = deviceRepositoryFactory.make(this);

            // Passing the publisher here enables the worker's powered-on publish.
            _worker = new NemoProcessorWorker(config, locationReportRepository, cache, deviceRepository,
                _tripReportCheckService, controlCenterRepository, pelvotraFwOtaManager, mq, _logger, publishConnectionStatus);

            _queue = ingressQueueFactory.Create<FCTTMIngressMessage>(INGRESS_QUEUE_NAME,
                config[QUEUE_KEY_CONFIG]);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Fetches the logger again, even though the constructor already set one.
            _logger = _loggerFactory.getLogger(this);
            _logger.Info("Nemo Worker Started...!");
            _tripReportCheckService.start();
            // The queue starts after the trip check service, which the worker uses while
            // processing.
            _queue.Start(_worker.ProcessAsync);
            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Awaited, so the trip check service is stopped only after the queue's StopAsync
            // completes.
            await _queue.StopAsync(cancellationToken);
            _tripReportCheckService.stop();
        }

        public void Dispose()
        {
            // Stops the trip check service again on dispose; the null-conditional guards against
            // the service being null.
            _tripReportCheckService?.stop();
        }
    }
}
