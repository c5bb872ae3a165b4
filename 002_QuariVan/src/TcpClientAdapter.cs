/*
 * Wraps a TcpClient so callers see its socket and stream through the adapter interfaces; both
 * wrappers are built once in the constructor, and GetStream returns that same instance each time.
 */
using System.Net.Sockets;

namespace QuariVan
{
    public class TcpClientAdapter : ITcpClientAdapter
    {
        ISocketAdapter _client;
        INetworkStreamAdapter _networkStream;

        TcpClient _tcpClient;

        public ISocketAdapter Client { get { return _client; } }

        public void Close()
        {
            _tcpClient.Close();
        }

        public TcpClientAdapter(TcpClient client)
        {
            _tcpClient = client;
            _client = new SocketAdapter(_tcpClient.Client);
            _networkStream = new NetworkStreamAdapter(_tcpClient.GetStream());
        }

        public TcpClientAdapter(string ip, int port)
        {
            // Connects synchronously here, so an unreachable host throws from the constructor.
            _tcpClient = new TcpClient(ip, port);
            _client = new SocketAdapter(_tcpClient.Client);
            _networkStream = new NetworkStreamAdapter(_tcpClient.GetStream());
        }

        public INetworkStreamAdapter GetStream() 
        {
            return _networkStream;
        }

    }
}
