/*
 * Hosts the Nemo queue worker as a background service. The constructor gets a trip check service
 * from the factory, sets its moving-speed limit, builds a device repository for this service, and
 * creates a NemoProcessorWorker that shares the trip check service, logger and connection-status
 * publisher. It then opens the "Nemo" ingress queue with the key read from NemoQueueKey.
 * StartAsync starts the trip check service before the queue feeds the worker, and StopAsync stops
 * the queue before the trip check service.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

using QuariVan;
using QuariVan.EF;
using QuariVan.EFCache;

namespace QuariVan
{
    /// <summary>
    /// Worker service for the "Nemo" ingress queue.
    /// </summary>
    public class NemoWorkerService : IHostedService, IDisposable
    {
        private const string INGRESS_QUEUE_NAME = "Nemo";
        private const string QUEUE_KEY_CONFIG = "NemoQueueKey";

        private readonly ILoggerFactory _loggerFactory;
        private readonly ITripReportCheckService _tripReportCheckService;
        private readonly IIngressQueue<FCTTMIngressMessage> _queue;
        private readonly NemoProcessorWorker _worker;
        private NLog.ILogger _logger = null!;

        public NemoWorkerService(IConfiguration config, ILoggerFactory loggerFactory, IDeviceRepositoryFactory deviceRepositoryFactory, ILocationReportRepository locationReportRepository, ICache cache, IMQ? mq, IControlCenterRepository controlCenterRepository, ITramigoFwOtaManager pelvotraFwOtaManager, ITripReportCheckServiceFactory tripReportCheckServiceFactory, IPublishConnectionStatus publishConnectionStatus, IIngressQueueFactory ingressQueueFactory)
        {
            _loggerFactory = loggerFactory;
            // The logger is set here because the worker needs it at construction; StartAsync
            // fetches it again.
            _logger = loggerFactory.getLogger(this);
            _tripReportCheckService = tripReportCheckServiceFactory.getTripReportCheckService(this);

            // Min speed threshold for marking a trip as moving.
            _tripReportCheckService.setMinimumSpeedToConsiderMoving(5000);

            // The repository comes from the factory for this service rather than being injected
            // directly.
            IDeviceRepository deviceRepository = deviceRepositoryFactory.make(this);

            _worker = new NemoProcessorWorker(config, locationReportRepository, cache, deviceRepository, _tripReportCheckService, controlCenterRepository, pelvotraFwOtaManager, mq, _logger, publishConnectionStatus);
            _queue = ingressQueueFactory.Create<FCTTMIngressMessage>(INGRESS_QUEUE_NAME, config[QUEUE_KEY_CONFIG]);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _logger = _loggerFactory.getLogger(this);
            _logger.Info("Nemo Worker Started...!");

            _tripReportCheckService.start();

            _queue.Start(_worker.ProcessAsync);

            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            await _queue.StopAsync(cancellationToken);
            // Runs after the queue has stopped, so no message still being handled should reach a
            // stopped trip check service.
            _tripReportCheckService.stop();
        }

        public void Dispose()
        {
            // Can follow StopAsync, so stop may be called twice.
            _tripReportCheckService?.stop();
        }
    }
}
