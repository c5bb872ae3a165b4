/*
 * Wraps a NetworkStream behind INetworkStreamAdapter, so callers depend on the interface rather
 * than on the socket stream; Read and Write pass the same buffer, offset and size straight through
 * to the stream and add nothing of their own.
 */
using System.Net.Sockets;

namespace QuariVan
{
    public class NetworkStreamAdapter : INetworkStreamAdapter
    {
        private NetworkStream _networkStream;

        public NetworkStreamAdapter(NetworkStream networkStream)
        {
            _networkStream = networkStream;
        }

        public int Read(byte[] buffer, int offset, int size)
        {
            return _networkStream.Read(buffer, offset, size);
        }

        public void Write(byte[] buffer, int offset, int size)
        {
            _networkStream.Write(buffer, offset, size);
        }
    }
}
