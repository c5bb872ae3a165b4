/*
 * Declares starting and stopping a listener, and accepting connections as ITcpClientAdapter
 * instances.
 */
namespace QuariVan {
    public interface ITcpListenerAdapter {
        void Start();
        void Stop();
        ITcpClientAdapter AcceptTcpClient();
    }
}
