namespace QuariVan
{
    /// <summary>
    /// Wraps an ingress service's outbound service: after this server's own pending commands, the
    /// device is also sent the ones relayed by the remote targets through the RoutingLink.
    /// </summary>
    public class RoutedOutboundMessageService : IOutboundMessageService
    {
        private readonly IOutboundMessageService _inner;
        private readonly RoutingLink _routingLink;

        public RoutedOutboundMessageService(IOutboundMessageService inner, RoutingLink routingLink)
        {
            _inner = inner;
            _routingLink = routingLink;
            // Ingress services are built when the host starts, so relayed commands are taken from
            // then on.
            _routingLink.Start();
        }

        public void process(OutboundMessageCommand command)
        {
            _inner.process(command);
            _routingLink.Process(command);
        }
    }
}
