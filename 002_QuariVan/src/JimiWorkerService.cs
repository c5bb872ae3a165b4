/*
 * Hosts the Jimi processor as a background service. The constructor gets a trip check service from
 * the factory, gives it the moving-speed limit, shares it with a new JimiProcessorWorker, and
 * opens the "Jimi" ingress queue with the key read from JimiQueueKey. StartAsync starts the trip
 * check service before the queue begins handing messages to the worker. StopAsync stops the queue
 * first and only then the trip check service.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

using RabbitMQ.Client.Exceptions;

using System.Net.Sockets;

using QuariVan;
using QuariVan.EF;
using QuariVan.EFCache;

namespace QuariVan
{
    public class JimiWorkerService : IHostedService, IDisposable
    {
        /// <summary>
        /// Same limit that the worker uses for its own "Moving" test.
        /// </summary>
        private const int MINIMUM_SPEED_TO_CONSIDER_MOVING = 5000;
        private const string INGRESS_QUEUE_NAME = "Jimi";
        private const string QUEUE_KEY_CONFIG = "JimiQueueKey";

        private readonly ILoggerFactory _loggerFactory;
        private readonly ITripReportCheckService _tripReportCheckService;
        private readonly IIngressQueue<JimiIngressMessage> _queue;
        private readonly JimiProcessorWorker _worker;
        private NLog.ILogger _logger = null!;


        public JimiWorkerService(IConfiguration config, ICache cache, ILoggerFactory loggerFactory, IDeviceRepository deviceRepository, ILocationReportRepository locationReportRepository, IMQ mq, ITripReportCheckServiceFactory tripReportCheckServiceFactory, IIngressQueueFactory ingressQueueFactory, IDeviceRepositoryFactory? deviceRepositoryFactory = null)
        {
            _loggerFactory = loggerFactory;
            _tripReportCheckService = tripReportCheckServiceFactory.getTripReportCheckService(this);
            _tripReportCheckService.setMinimumSpeedToConsiderMoving(MINIMUM_SPEED_TO_CONSIDER_MOVING);
            // When a device repository factory is supplied, the repository it makes for this
            // service replaces the injected one.
            _worker = new JimiProcessorWorker(config, cache, loggerFactory,
                deviceRepositoryFactory != null ? deviceRepositoryFactory.make(this) : deviceRepository,
                locationReportRepository, mq, _tripReportCheckService);
            _queue = ingressQueueFactory.Create<JimiIngressMessage>(INGRESS_QUEUE_NAME, config[QUEUE_KEY_CONFIG]);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The logger is only assigned here, so it stays null until the service starts.
            _logger = _loggerFactory.getLogger(this);
            _logger.Info("Jimi Worker Started...!");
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
            // Can run after StopAsync has already stopped the service, so stop may be called
            // twice.
            _tripReportCheckService?.stop();
        }
    }
}
