/*
 * Hosts the C32 pipeline by building a C32ProcessorWorker and binding it to the ingress queue
 * named C32, whose key comes from the C32QueueKey setting. StartAsync starts the trip report check
 * service and then the queue, handing the queue the worker's ProcessAsync. StopAsync stops and
 * awaits the queue before stopping the trip service.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

using NLog;

using QuariVan.EF;
using QuariVan.EFCache;

using LocationReport = QuariVan.EF.LocationReport;

namespace QuariVan
{
    public class C32WorkerService : IHostedService, IDisposable
    {
        private const string INGRESS_QUEUE_NAME = "C32";
        private const string QUEUE_KEY_CONFIG = "C32QueueKey";

        private readonly ILoggerFactory _loggerFactory;
        private readonly ITripReportCheckService _tripReportCheckService;
        private readonly IIngressQueue<C32IngressMessage> _queue;
        private readonly C32ProcessorWorker _worker;

        private NLog.ILogger _logger;

        public C32WorkerService(
            IConfiguration config,
            ILoggerFactory loggerFactory,
            IDeviceRepository deviceRepository,
            ITripReportCheckService tripReportCheckService,
            IMQ mq,
            ILocationReportRepository locationReportRepository,
            ICache cache,
            IIngressQueueFactory ingressQueueFactory,
            IDeviceRepositoryFactory deviceRepositoryFactory = null)
        {
            _loggerFactory = loggerFactory;
            _tripReportCheckService = tripReportCheckService;

            _worker = new C32ProcessorWorker(
                config,
                loggerFactory,
                deviceRepositoryFactory != null ? deviceRepositoryFactory.make(this) : deviceRepository,
                mq,
                locationReportRepository,
                cache);

            _queue = ingressQueueFactory.Create<C32IngressMessage>(INGRESS_QUEUE_NAME, config[QUEUE_KEY_CONFIG]);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The logger is created only here, so it is null until the host starts the service.
            _logger = _loggerFactory.getLogger(this);
            _logger.Info("C32 Worker Started...!");

            _tripReportCheckService.start();
            // The trip service is started first, so it is running before the queue delivers its
            // first message.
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
            // On a normal shutdown this runs after StopAsync has already stopped the trip service,
            // so stop is called twice.
            _tripReportCheckService?.stop();
        }
    }
}
