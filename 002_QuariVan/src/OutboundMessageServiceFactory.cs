namespace QuariVan
{
    using Microsoft.Extensions.Configuration;
    using System;
    using QuariVan.EF;
    using QuariVan.EFCache;
    /// <summary>
    /// Picks the outbound message service for a caller, from its capabilities and its class name.
    /// </summary>
    public class OutboundMessageServiceFactory : IOutboundMessageServiceFactory
    {
        private ICache _cache;
        private IMQ _mq;
        private NLog.ILogger _logger;
        private IOutboundMessageRepository _outboundMessageRepository;
        private IOutboundNotificationBroker _outboundNotificationBroker;
        private IDeviceConnectionRegistry _connectionRegistry;
        private IOutboundDispatchGuard _dispatchGuard;
        private RoutingLink _routingLink;
        private TimeSpan? _pollInterval;
        private bool _elraTraG0ForceDefaultSettings = true;


        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="cache">Cache used by the outbound message service.</param>
        /// <param name="mq">Message queue used by the outbound message service.</param>
        /// <param name="loggerFactory">Logger factory used by the outbound message service.</param>
        /// <param name="outboundMessageRepository">Repository to access SMS data from database.</param>
        /// <param name="outboundNotificationBroker">Outbound notification broker; may be null
        /// when not wired (notifications then go out the polling path).</param>
        /// <param name="connectionRegistry">Registry of live client connections; may be null when
        /// not wired.</param>
        /// <param name="dispatchGuard">In-flight claim set suppressing double sends; may be
        /// null when not wired.</param>
        public OutboundMessageServiceFactory(ICache cache, IMQ mq, ILoggerFactory loggerFactory, IOutboundMessageRepository outboundMessageRepository, IOutboundNotificationBroker outboundNotificationBroker, IDeviceConnectionRegistry connectionRegistry, IOutboundDispatchGuard dispatchGuard, RoutingLink routingLink = null, IConfiguration config = null)
        {
            _cache = cache;
            _mq = mq;
            _logger = loggerFactory.getLogger(this);
            _outboundMessageRepository = outboundMessageRepository;
            _outboundNotificationBroker = outboundNotificationBroker;
            _connectionRegistry = connectionRegistry;
            _dispatchGuard = dispatchGuard;
            _routingLink = routingLink;

            // ElraTra G0 only, default on: whether default settings are forced.
            bool parsed;
            // A missing or unparsable setting, or a null config, keeps the default of true.
            if (bool.TryParse(config?["ElraTraG0ForceDefaultSettingsEnabled"], out parsed))
            {
                _elraTraG0ForceDefaultSettings = parsed;
            }

            int pollSeconds;
            // A missing, unparsable or non-positive setting leaves each polling service on its own
            // 60-second default.
            if (int.TryParse(config?["OutboundPollIntervalSeconds"], out pollSeconds) && pollSeconds > 0)
            {
                _pollInterval = TimeSpan.FromSeconds(pollSeconds);
            }
        }


        /// <summary>
        /// Creates new outbound message service based on caller.
        /// </summary>
        /// <param name="caller">The caller instance.</param>
        /// <param name="outboundQueueName">Queue name used by notification-capable callers;
        /// unused by the polling services.</param>
        /// <returns>The instance.</returns>
        public IOutboundMessageService make(object caller, string outboundQueueName)
        {
            // The queue-driven service is used only when the caller opts in, the broker exists and
            // is enabled, and a queue name is given. Otherwise selection falls back to the
            // caller's class name.
            if (caller is ISupportsOutboundNotifications &&
                _outboundNotificationBroker != null && _outboundNotificationBroker.Enabled &&
                !string.IsNullOrEmpty(outboundQueueName))
            {
                // This is the only service built here with the connection registry and the
                // dispatch guard.
                return routed(caller, new MqOutboundMessageService(
                    _mq, _logger, _outboundMessageRepository,
                    _outboundNotificationBroker, outboundQueueName,
                    _connectionRegistry, _dispatchGuard));
            }

            return make(caller);
        }

        /// <summary>
        /// Creates new outbound message service based on caller.
        /// </summary>
        /// <param name="caller">The caller instance.</param>
        /// <returns>The instance.</returns>
        public IOutboundMessageService make(object caller)
        {
            // Selection uses the caller's class name. A null caller gives a null name, which
            // yields a polling service.
            return routed(caller, make(caller?.GetType().Name));
        }

        /// <summary>
        /// Applies the configured poll interval to polling services, and wraps the
        /// service for routing on <c>*IngressService</c> callers when the routing
        /// link is enabled.
        /// </summary>
        private IOutboundMessageService routed(object caller, IOutboundMessageService service)
        {
            // Apply the configured poll interval.
            if (_pollInterval.HasValue && service is OutboundMessagePollingService polling)
            {
                // The service's timer started on its default interval and is rescheduled here.
                polling.SetPollInterval(_pollInterval.Value);
            }

            // Routing wraps only callers whose type name ends in "IngressService", and only when
            // the link exists and is enabled.
            if (_routingLink == null || !_routingLink.Enabled ||
                caller == null || !caller.GetType().Name.EndsWith("IngressService"))
            {
                return service;
            }

            return new RoutedOutboundMessageService(service, _routingLink);
        }

        /// <summary>
        /// Creates new outbound message service based on callers name.
        /// </summary>
        /// <param name="caller">The caller class name.</param>
        /// <returns>The instance.</returns>
        public IOutboundMessageService make(string caller)
        {

            if (caller != null)
            {
                // These are case-sensitive prefix matches on the class name. Polling services made
                // here get no dispatch guard, so every claim succeeds for them.
                if (caller.StartsWith("Tramigo") || caller.StartsWith("Queclink"))
                {
                    return new OutboundMessagePollingService(_mq, _logger, _outboundMessageRepository);
                }

            }

            if (caller != null)
            {
                if (caller.StartsWith("ElraTraG0"))
                {
                    // ElraTraG0 callers get their own service, carrying the
                    // force-default-settings flag.
                    return new ElratraG0OutboundMessageService(_cache, _mq, _logger, _outboundMessageRepository, _elraTraG0ForceDefaultSettings);
                }
            }

            // Every other name, and null, gets a polling service. Each instance runs its own timer
            // and pool.
            return new OutboundMessagePollingService(_mq, _logger, _outboundMessageRepository);
        }
    }
}
