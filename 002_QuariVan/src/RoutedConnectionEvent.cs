namespace QuariVan
{
    /// <summary>
    /// A device connection seen on the ingress pod: Event is PublishConnectionStatus.EVENT_CONNECTED
    /// or EVENT_DISCONNECTED, ConnectionKey the remote endpoint of the connection.
    /// </summary>
    public class RoutedConnectionEvent
    {
        public string Event { get; set; }
        public string ConnectionKey { get; set; }
        public string Imei { get; set; }
    }
}
