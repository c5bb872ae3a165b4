using System;

namespace QuariVan;

/// <summary>
/// One accepted device connection with its IMEI and Device once they are known.
/// </summary>
public class TMClient : ITMClient
{
    protected ITcpClientAdapter _connection;
    protected INetworkStreamAdapter _stream;

    protected string _imei;
    protected EF.Device _device;

    protected string _cachedRemoteEndPoint;
    protected DateTime _connectedAt;

    /**
     * Returned when no remote endpoint has ever been known for this connection.
     */
    public const string UNKNOWN_REMOTE_ENDPOINT = "UNKNOWN";

    public ITcpClientAdapter Connection => _connection;
    public INetworkStreamAdapter Stream => _stream;

    /**
     * Serializes every socket write against this connection.
     * Only Send takes this lock.
     */
    private readonly object _sendLock = new object();

    public TMClient(ITcpClientAdapter connection)
    {
        _connection = connection;
        _stream = connection.GetStream();
        _connectedAt = DateTime.UtcNow;
    }

    /**
     * UTC timestamp taken when the connection was accepted.
     */
    public DateTime ConnectedAt => _connectedAt;

    public void Send(string text)
    {
        var response = Helper.StringToBytes(text);

        Send(response);
    }

    /// <summary>
    /// The lock keeps writes from different threads from interleaving their bytes on the stream.
    /// </summary>
    public void Send(byte[] response)
    {
        lock (_sendLock)
        {
            _stream.Write(response, 0, response.Length);
        }
    }

    /**
     * Get RemoteEndPoint string for the client connection.
     * The underlying socket can be null or disconnected, so fall back to the
     * last cached endpoint instead of returning null.
     */
    public string RemoteEndPoint
    {
        get
        {
            // Every live read refreshes the cache, so the last known endpoint still shows after
            // the socket has closed.
            if (_connection != null && _connection.Client != null && _connection.Client.Connected
                && _connection.Client.RemoteEndPoint != null)
            {
                _cachedRemoteEndPoint = _connection.Client.RemoteEndPoint.ToString();
                return _cachedRemoteEndPoint;
            }

            if (!string.IsNullOrEmpty(_cachedRemoteEndPoint))
            {
                return _cachedRemoteEndPoint;
            }

            return UNKNOWN_REMOTE_ENDPOINT;
        }
    }

    public string IMEI
    {
        get => _imei;
        set => _imei = value;
    }
    
    public EF.Device Device
    {
        get => _device;
        set => _device = value;
    }
}
