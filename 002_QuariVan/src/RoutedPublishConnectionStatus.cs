using System.Collections.Concurrent;
using System.Linq;
using QuariVan.EF;

namespace QuariVan
{
    /// <summary>
    /// Publishes through the inner publisher as before and also hands each connection's first
    /// connect and its disconnect to the RoutingLink, for the remote targets of the device.
    /// </summary>
    public class RoutedPublishConnectionStatus : IPublishConnectionStatus
    {
        private readonly IPublishConnectionStatus _inner;
        private readonly RoutingLink _routingLink;
        /// <summary>
        /// Connection key to IMEI of the connections announced to the targets.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _routed = new ConcurrentDictionary<string, string>();

        public RoutedPublishConnectionStatus(IPublishConnectionStatus inner, RoutingLink routingLink)
        {
            _inner = inner;
            _routingLink = routingLink;
        }

        public void Connected(string connectionKey, Device device, object processedData = null)
        {
            _inner.Connected(connectionKey, device, processedData);
            if (string.IsNullOrEmpty(connectionKey) || device == null || string.IsNullOrEmpty(device.IMEI)) return;
            if (_routed.TryAdd(connectionKey, device.IMEI))
                _routingLink.PublishConnection(PublishConnectionStatus.EVENT_CONNECTED, connectionKey, device.IMEI);
        }

        public void Disconnected(string connectionKey, object processedData = null)
        {
            _inner.Disconnected(connectionKey, processedData);
            string imei;
            if (!string.IsNullOrEmpty(connectionKey) && _routed.TryRemove(connectionKey, out imei))
                _routingLink.PublishConnection(PublishConnectionStatus.EVENT_DISCONNECTED, connectionKey, imei);
        }

        public void DisconnectAll(object processedData = null)
        {
            _inner.DisconnectAll(processedData);
            foreach (string key in _routed.Keys.ToList())
                Disconnected(key, processedData);
        }

        /// <summary>
        /// Not a connection event, so it is not routed.
        /// </summary>
        public void PoweredOn(Device device, object processedData = null)
        {
            _inner.PoweredOn(device, processedData);
        }
    }
}
