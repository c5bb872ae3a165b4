using System.Collections.Generic;
using System.Threading.Tasks;
using NLog;

namespace QuariVan
{
    /// <summary>
    /// The ingress pod's side of ingress routing, the counterpart of RoutingBridgeService on each
    /// target's tm-api pods. For every target other than the local one (whose consumers run on
    /// this pod and use its own MQ and database) it publishes the connection events of the devices
    /// routed to that target, takes the commands the target relays into a RemoteOutboundPool and
    /// publishes back the ones sent. The queues are made on first use, so a pod that only
    /// resolves this service (a worker pod) neither declares nor consumes them.
    /// </summary>
    public class RoutingLink
    {
        private sealed class Target
        {
            public IIngressQueue<RoutedConnectionEvent> Connection;
            public IIngressQueue<RoutedOutboundCommand> Outbound;
            public IIngressQueue<RoutedOutboundResult> OutboundResult;
            public RemoteOutboundPool Pool;
        }

        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        private readonly IIngressQueueFactory _ingressQueueFactory;
        private readonly IDeviceConnectionRegistry _connectionRegistry;
        private readonly IngressRouter _router;
        private readonly object _startLock = new object();
        private Dictionary<string, Target> _targets;

        public RoutingLink(IIngressQueueFactory ingressQueueFactory, IDeviceConnectionRegistry connectionRegistry)
        {
            _ingressQueueFactory = ingressQueueFactory;
            _connectionRegistry = connectionRegistry;
            _router = ingressQueueFactory.Router;
        }

        /// <summary>
        /// True when IngressRouting has targets.
        /// </summary>
        public bool Enabled
        {
            get { return _router != null; }
        }

        /// <summary>
        /// Makes the queues of every remote target and starts taking the commands they relay.
        /// Only the first call does anything.
        /// </summary>
        public void Start()
        {
            lock (_startLock)
            {
                if (_targets != null)
                    return;
                // Loading starts now, so that membership is known by the time devices connect.
                _router.EnsureMembershipStarted();
                var targets = new Dictionary<string, Target>();
                foreach (IngressRouteTarget routeTarget in _router.Options.Targets)
                {
                    if (routeTarget.Name == _router.Options.LocalTarget)
                        continue;
                    var target = new Target
                    {
                        Connection = _ingressQueueFactory.CreateBroker<RoutedConnectionEvent>("RoutingConnection", RoutingQueues.Connection(routeTarget.Name)),
                        Outbound = _ingressQueueFactory.CreateBroker<RoutedOutboundCommand>("RoutingOutbound", RoutingQueues.Outbound(routeTarget.Name)),
                        OutboundResult = _ingressQueueFactory.CreateBroker<RoutedOutboundResult>("RoutingOutboundResult", RoutingQueues.OutboundResult(routeTarget.Name))
                    };
                    target.Pool = new RemoteOutboundPool(routeTarget.Name, _connectionRegistry,
                        result => target.OutboundResult.TryEnqueue(result.Message.Destination, result));
                    target.Outbound.Start(command =>
                    {
                        target.Pool.Receive(command);
                        return Task.CompletedTask;
                    });
                    targets[routeTarget.Name] = target;
                }
                _targets = targets;
                _logger.Info($"Routing link started for {targets.Count} remote target(s)");
            }
        }

        /// <summary>
        /// Publishes a connection event to each remote target the device is routed to.
        /// </summary>
        public void PublishConnection(string connectionEvent, string connectionKey, string imei)
        {
            Start();
            foreach (string name in _router.Resolve(imei, IngressRouter.IsShortImei(imei)))
            {
                Target target;
                // The local target is left out: it hears of the connection through this pod's MQ.
                if (!_targets.TryGetValue(name, out target))
                    continue;
                if (!target.Connection.TryEnqueue(imei, new RoutedConnectionEvent { Event = connectionEvent, ConnectionKey = connectionKey, Imei = imei }))
                    _logger.Warn($"Routing link: {connectionEvent} event of {imei} not published to target {name}");
            }
        }

        /// <summary>
        /// Sends through the command the next command each remote target relayed for its device.
        /// </summary>
        public void Process(OutboundMessageCommand command)
        {
            Start();
            foreach (Target target in _targets.Values)
                target.Pool.Process(command);
        }
    }
}
