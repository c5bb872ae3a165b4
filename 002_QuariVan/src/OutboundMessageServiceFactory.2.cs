/*
 * Chooses an outbound message service for a caller. The two-argument make returns an
 * MqOutboundMessageService only when four conditions hold: the caller implements
 * ISupportsOutboundNotifications, a broker exists, the broker is enabled, and a queue name is
 * given. Otherwise it falls back to choosing by the caller's type name. Names starting with
 * ElraTraG0 get an ElratraG0OutboundMessageService, and every other name, including null, gets an
 * OutboundMessagePollingService.
 */
using System;
using NLog;
using QuariVan.EF;

namespace QuariVan
{
    public class OutboundMessageServiceFactory : IOutboundMessageServiceFactory
    {
        private EFCache.ICache _cache;
        private IMQ _mq;
        private ILogger _logger;
        private IOutboundMessageRepository _outboundMessageRepository;
        private IOutboundNotificationBroker _outboundNotificationBroker;
        private IDeviceConnectionRegistry _connectionRegistry;
        private IOutboundDispatchGuard _dispatchGuard;

        public OutboundMessageServiceFactory(
            EFCache.ICache cache,
            IMQ mq,
            ILoggerFactory loggerFactory,
            IOutboundMessageRepository outboundMessageRepository,
            IOutboundNotificationBroker outboundNotificationBroker,
            IDeviceConnectionRegistry connectionRegistry,
            IOutboundDispatchGuard dispatchGuard
        )
        {
            _cache = cache;
            _mq = mq;
            _logger = loggerFactory.getLogger(this);
            _outboundMessageRepository = outboundMessageRepository;
            _outboundNotificationBroker = outboundNotificationBroker;
            _connectionRegistry = connectionRegistry;
            _dispatchGuard = dispatchGuard;
        }

        public IOutboundMessageService make(object caller, string outboundQueueName)
        {
            if (caller is ISupportsOutboundNotifications
                && _outboundNotificationBroker != null
                && _outboundNotificationBroker.Enabled
                && !String.IsNullOrEmpty(outboundQueueName))
            {
                return new MqOutboundMessageService(
                    _mq,
                    _logger,
                    _outboundMessageRepository,
                    _outboundNotificationBroker,
                    outboundQueueName,
                    _connectionRegistry,
                    _dispatchGuard
                );
            }

            return make(caller);
        }

        public IOutboundMessageService make(object caller)
        {
            // A null caller yields a null name, which falls through to the polling-service
            // default.
            return make(caller?.GetType().Name);
        }

        public IOutboundMessageService make(string caller)
        {
            // Tramigo and Queclink prefixes are matched before ElraTraG0 and get the same polling
            // service as the final default.
            if (caller != null && (caller.StartsWith("Tramigo") || caller.StartsWith("Queclink")))
            {
                // Built without the dispatch guard, so its tryClaim always succeeds. Each polling
                // service made here also starts its own one-minute timer and keeps its own pool.
                return new OutboundMessagePollingService(_mq, _logger, _outboundMessageRepository);
            }

            if (caller != null && caller.StartsWith("ElraTraG0"))
            {
                return new ElratraG0OutboundMessageService(_cache, _mq, _logger, _outboundMessageRepository);
            }

            return new OutboundMessagePollingService(_mq, _logger, _outboundMessageRepository);
        }
    }
}
