namespace QuariVan
{
    /// <summary>
    /// A pending command a target relays to the ingress pod.
    /// </summary>
    public class RoutedOutboundCommand
    {
        public EF.OutboundSMS Message { get; set; }
    }
}
