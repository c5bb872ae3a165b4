using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using NLog;

namespace QuariVan;

/// <summary>
/// In-memory IMEI -> DeviceConnection map. Devices do not open new connections when downlink
/// data is available; the server side must already hold an open socket. We store every accepted
/// (Gps / Accessories) connection keyed by IMEI so the OutboundMessage scheduler can resolve the
/// active connection at send time.
///
/// Liveness window: we trust the mapping only if the device sent inbound traffic within the
/// last <c>OutboundPushLivenessWindowSeconds</c> seconds (default 120). After that the socket
/// is most likely dead but our close handler has not fired - we then return null so callers
/// fall back to the legacy "wait for reconnect" path without trigger a doomed write.
/// </summary>
public class DeviceConnectionRegistry : IDeviceConnectionRegistry
{
    private const int DEFAULT_LIVENESS_WINDOW_SECONDS = 120;

    private readonly IConfiguration _config;
    private readonly ConcurrentDictionary<string, DeviceConnection> _byImei = new ConcurrentDictionary<string, DeviceConnection>();
    private readonly ConcurrentDictionary<string, string> _imeiByConnectionKey = new ConcurrentDictionary<string, string>();
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    public DeviceConnectionRegistry(IConfiguration config)
    {
        _config = config;
    }

    /// <summary>
    /// Replacing an existing binding for the same IMEI overwrites the forward entry; a null or
    /// empty IMEI or a null connection is ignored.
    /// </summary>
    public void Register(string imei, DeviceConnection connection)
    {
        if (string.IsNullOrEmpty(imei) || connection == null) return;

        // If the IMEI was previously bound to a different connection, drop the stale reverse
        // index entry before installing the new one.
        DeviceConnection prev;
        // When the old and new connections share a key, the reverse entry is left alone because
        // the reverse-index write below rewrites it with the same IMEI.
        if (_byImei.TryGetValue(imei, out prev) && prev.ConnectionKey != connection.ConnectionKey)
        {
            string removed;
            _imeiByConnectionKey.TryRemove(prev.ConnectionKey, out removed);
        }

        _byImei[imei] = connection;
        // A connection without a key is reachable by IMEI but can never be removed through
        // Unregister.
        if (!string.IsNullOrEmpty(connection.ConnectionKey))
        {
            _imeiByConnectionKey[connection.ConnectionKey] = imei;
        }
    }

    /// <summary>
    /// The reverse entry is removed first, so an unknown or already removed key returns early
    /// without touching the forward map.
    /// </summary>
    public void Unregister(string connectionKey)
    {
        if (string.IsNullOrEmpty(connectionKey)) return;

        string imei;
        if (!_imeiByConnectionKey.TryRemove(connectionKey, out imei)) return;

        // Only evict the forward index if it still points at this connection. Otherwise that
        // would mean the device managed to reconnect under a different socket between the
        // remove and the lookup (impossible at this layer because this method runs from the
        // close handler of the dying socket, but defend anyway).
        DeviceConnection current;
        if (_byImei.TryGetValue(imei, out current) && current.ConnectionKey == connectionKey)
        {
            DeviceConnection removed;
            _byImei.TryRemove(imei, out removed);
        }
    }

    /// <summary>
    /// Returns null for an unknown IMEI or for a device that has been silent longer than the
    /// liveness window.
    /// </summary>
    public DeviceConnection GetReachable(string imei)
    {
        if (string.IsNullOrEmpty(imei)) return null;

        DeviceConnection conn;
        if (!_byImei.TryGetValue(imei, out conn)) return null;

        // With the default 120 seconds, traffic at 10:00:00 keeps the connection reachable until
        // 10:02:00 and not after.
        if (conn.LastInboundUtc < DateTime.UtcNow.AddSeconds(-1 * LivenessWindowSeconds)) return null;

        return conn;
    }

    public int Count
    {
        get { return _byImei.Count; }
    }

    /// <summary>
    /// Read from configuration on every call, so a changed value applies to the next lookup; a
    /// missing, non-numeric, zero or negative value gives 120.
    /// </summary>
    private int LivenessWindowSeconds
    {
        get
        {
            int seconds;
            if (!int.TryParse(_config["OutboundPushLivenessWindowSeconds"], out seconds) || seconds <= 0)
            {
                return DEFAULT_LIVENESS_WINDOW_SECONDS;
            }
            return seconds;
        }
    }
}
