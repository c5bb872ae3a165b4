using System;
using System.Net.Sockets;

namespace QuariVan
{
    public class TMClient : ITMClient
    {
        /// <summary>
        /// Endpoint label used when a client has no remote address to report.
        /// </summary>
        public const string UNKNOWN_REMOTE_ENDPOINT = "UNKNOWN";

        protected ITcpClientAdapter _connection;
        protected INetworkStreamAdapter _stream;

        //This tcp client phone IMEI
        protected string _imei;
        // database device
        protected QuariVan.EF.Device _device;

        // last remote endpoint seen on this connection. Kept so the endpoint can
        // still be logged once the socket is gone.
        protected string _cachedRemoteEndPoint;

        /// <summary>
        /// Gets underlying connection
        /// </summary>
        public ITcpClientAdapter Connection { get { return _connection; } }
        public INetworkStreamAdapter Stream { get { return _stream; } }

        /// <summary>
        /// There is one lock per client, so sends to different clients never wait on each other.
        /// </summary>
        private readonly object _sendLock = new object();

        public TMClient(ITcpClientAdapter connection)
        {
            _connection = connection;
            // The stream is taken once, and Send always writes to this instance.
            _stream = connection.GetStream();
            _connectedAt = DateTime.UtcNow;
        }

        protected DateTime _connectedAt;

        /// <summary>
        /// UTC time this connection was accepted. Not refreshed by activity.
        /// </summary>
        public DateTime ConnectedAt { get { return _connectedAt; } }

        /// <summary>
        /// Sends text to connected TCP client
        /// </summary>
        /// <param name="text">string value</param>
        public void Send(string text)
        {
            byte[] response = Helper.StringToBytes(text);
            Send(response);
        }

        /// <summary>
        /// Sends array of bytes to connected TMClient
        /// </summary>
        /// <param name="response">array of bytes</param>
        public void Send(byte[] response)
        {
            // Serializes writes to this client's stream so that sends from
            // different threads don't interleave their bytes.
            lock (_sendLock)
            {
                // Only writes are serialized; reads on the same stream are not covered by this
                // lock.
                _stream.Write(response, 0, response.Length);
            }
        }

        public string RemoteEndPoint 
        {
            get
            {
                // A socket that is connected and reports a remote endpoint is the
                // authoritative source.
                if (_connection != null && _connection.Client != null &&
                    _connection.Client.Connected && _connection.Client.RemoteEndPoint != null)
                {
                    // The cache is filled only here. If this property was never read while
                    // connected, a later read returns UNKNOWN.
                    _cachedRemoteEndPoint = _connection.Client.RemoteEndPoint.ToString();
                    return _cachedRemoteEndPoint;
                }

                // Otherwise the last endpoint seen on this connection.
                if (!String.IsNullOrEmpty(_cachedRemoteEndPoint))
                    return _cachedRemoteEndPoint;

                // The socket is gone or never connected: return the sentinel
                // rather than throwing.
                return UNKNOWN_REMOTE_ENDPOINT;
            }
        }
        
        public string IMEI
        {
            get
            {
                return _imei;
            }

            set
            {
                // No validation is done, so null or empty is stored as given.
                _imei = value;
            }
        }

        public QuariVan.EF.Device Device
        {
            get
            {
                return _device;
            }
            set
            {
                // Stored as given, with no check against IMEI.
                _device = value;
            }
        }
    }
}
