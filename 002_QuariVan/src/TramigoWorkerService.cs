/*
 * Runs the Tramigo processing worker as a hosted service fed by an ingress queue. The constructor
 * builds a TramigoProcessorWorker from the injected repositories, cache, MQ and helpers. It also
 * creates a queue named Tramigo whose key comes from the TramigoQueueKey setting. StartAsync hands
 * the worker's ProcessAsync to the queue and returns at once. StopAsync waits for the queue to
 * stop.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuariVan;

public class TramigoWorkerService: IHostedService, IDisposable
{
    private const string INGRESS_QUEUE_NAME = "Tramigo";
    private const string QUEUE_KEY_CONFIG = "TramigoQueueKey";

    private readonly ILoggerFactory _loggerFactory;
    private NLog.ILogger _logger;

    private readonly IIngressQueue<TramigoIngressMessage> _queue;
    private readonly TramigoProcessorWorker _worker;

    public TramigoWorkerService(IConfiguration config, QuariVan.EFCache.ICache cache, 
        ILoggerFactory loggerFactory, IDeviceRepositoryFactory deviceRepositoryFactory, 
        ILocationReportRepository locationReportRepository, ICanbusParameterRepository canbusParameterRepository,
        ICanbusReportDetailRepository canbusReportDetailRepository, IMQ mq,
        IIgnitionPeriodService ignitionPeriodService, ICheckIsGpsJump checkIsGpsJump,
        IIngressQueueFactory ingressQueueFactory)
    {
        _loggerFactory = loggerFactory;
        // Obtained here, not only in StartAsync, because the worker is given this logger at
        // construction.
        _logger = loggerFactory.getLogger(this);
            
        _worker = new TramigoProcessorWorker(config, cache,
            deviceRepositoryFactory.make(this),
            locationReportRepository,
            canbusParameterRepository,
            canbusReportDetailRepository,
            ignitionPeriodService,
            checkIsGpsJump,
            mq,
            _logger);

        _queue = ingressQueueFactory.Create<TramigoIngressMessage>(INGRESS_QUEUE_NAME, config[QUEUE_KEY_CONFIG]);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Replaces only the service's own logger. The worker keeps the instance it received in the
        // constructor.
        _logger = _loggerFactory.getLogger(this);
        _logger.Info("Tramigo Worker Started...!");

        // Start is synchronous and StartAsync returns a completed task, so host startup is not
        // held up by message processing.
        _queue.Start(_worker.ProcessAsync);

        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // The host's shutdown token is passed through, so stopping the queue is bounded by the
        // host's shutdown timeout.
        await _queue.StopAsync(cancellationToken);
    }

    public void Dispose() { }
}
