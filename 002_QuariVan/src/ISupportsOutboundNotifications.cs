namespace QuariVan
{
    /// <summary>
    /// Marks a service that can take pending outbound commands from the notification broker.
    /// </summary>
    public interface ISupportsOutboundNotifications
    {
    }
}
