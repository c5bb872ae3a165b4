/*
 * Thin wrapper that exposes a Socket's connection state and remote endpoint through
 * ISocketAdapter.
 */
using System.Net;
using System.Net.Sockets;

namespace QuariVan
{
    public class SocketAdapter : ISocketAdapter
    {
        Socket _socket;

        public SocketAdapter(Socket socket)
        {
            _socket = socket;
        }

        public bool Connected { get { return _socket.Connected; } }
        public EndPoint RemoteEndPoint { get { return _socket.RemoteEndPoint; } }

        public bool IsConnectedByPolling()
        {
            // False only when a 1 ms read poll reports the socket readable while no bytes are
            // waiting, which is how a peer that closed the connection appears.
            bool test1 = _socket.Poll(1000, SelectMode.SelectRead);
            bool test2 = (_socket.Available == 0);
            if (test1 && test2)
                return false;
            else
                return true;
        }

       
    }
}
