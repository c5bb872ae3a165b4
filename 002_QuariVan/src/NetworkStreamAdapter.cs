namespace QuariVan
{
    using System.Net.Sockets;

    /// <summary>
    /// Wraps a .NET <see cref="NetworkStream"/> so it can be used where an
    /// <see cref="INetworkStreamAdapter"/> is required.
    /// </summary>
    public class NetworkStreamAdapter : INetworkStreamAdapter
    {
        private NetworkStream _networkStream;

        /// <summary>Initializes a new instance over an existing stream.</summary>
        public NetworkStreamAdapter(NetworkStream networkStream)
        {
            // The adapter has no Dispose, so closing the stream stays with whoever created it.
            _networkStream = networkStream;
        }

        /// <inheritdoc/>
        public int Read(byte[] buffer, int offset, int size)
        {
            // May return fewer bytes than size; by NetworkStream semantics, 0 means the remote
            // side closed.
            return _networkStream.Read(buffer, offset, size);
        }

        /// <inheritdoc/>
        public void Write(byte[] buffer, int offset, int size)
        {
            _networkStream.Write(buffer, offset, size);
        }
    }
}
