/*
 * Exposes a socket's connected flag, its remote EndPoint and a polling-based connection check.
 */
using System.Net;

namespace QuariVan {
    public interface ISocketAdapter {
        bool Connected { get; }
        EndPoint RemoteEndPoint { get; }
        bool IsConnectedByPolling();
    }
}
