/*
 * Tracks which connection keys have an identified device and publishes connected, disconnected and
 * powered_on events through the injected IMQ. A key yields one connected event when first added
 * and one disconnected event when removed, so repeated or unknown keys publish nothing.
 * DisconnectAll drains every tracked key the same way. Exceptions from the IMQ call are logged,
 * not rethrown.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using NLog;
using QuariVan.EF;

namespace QuariVan
{
    public class PublishConnectionStatus : IPublishConnectionStatus
    {
        public const string EVENT_CONNECTED = "connected";
        public const string EVENT_DISCONNECTED = "disconnected";
        public const string EVENT_POWERED_ON = "powered_on";

        private readonly IMQ _mq;
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Maps connection key to the device identified on it, so a later disconnect can publish
        /// for that device without the caller passing it again.
        /// </summary>
        private readonly ConcurrentDictionary<string, Device> _connected = new ConcurrentDictionary<string, Device>();

        public PublishConnectionStatus(IMQ mq)
        {
            _mq = mq;
        }

        public void Connected(string connectionKey, Device device, object processedData = null)
        {
            if (string.IsNullOrEmpty(connectionKey)) return;
            if (device == null || string.IsNullOrEmpty(device.IMEI)) return;

            // Only treat the first identification on this connection as a "connected" event;
            // re-recognising every position packet would generate one event per record.
            if (_connected.TryAdd(connectionKey, device))
            {
                Publish(device, EVENT_CONNECTED, processedData);
            }
        }

        public void Disconnected(string connectionKey, object processedData = null)
        {
            if (string.IsNullOrEmpty(connectionKey)) return;

            // TryRemove is atomic, so if this races with DisconnectAll on the same key only one of
            // them publishes the disconnected event.
            if (_connected.TryRemove(connectionKey, out var device))
            {
                Publish(device, EVENT_DISCONNECTED, processedData);
            }
        }

        public void DisconnectAll(object processedData = null)
        {
            // Keys are copied to a list before removal.
            foreach (var key in _connected.Keys.ToList())
            {
                if (_connected.TryRemove(key, out var device))
                {
                    Publish(device, EVENT_DISCONNECTED, processedData);
                }
            }
        }

        /// <summary>
        /// Powered-on is not tracked by key, so each call publishes, even repeatedly for one
        /// device.
        /// </summary>
        public void PoweredOn(Device device, object processedData = null)
        {
            if (device == null || string.IsNullOrEmpty(device.IMEI)) return;
            Publish(device, EVENT_POWERED_ON, processedData);
        }

        private void Publish(Device device, string connectionEvent, object processedData)
        {
            try
            {
                _mq.PublishConnectionStatus(device, connectionEvent, processedData);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed publishing connection status ({connectionEvent}) for {device?.IMEI}: {ex.Message}");
            }
        }
    }
}
