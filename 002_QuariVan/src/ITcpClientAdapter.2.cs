/*
 * Declares a closable client that exposes its ISocketAdapter and its INetworkStreamAdapter.
 */
namespace QuariVan {
    public interface ITcpClientAdapter {
        void Close();
        ISocketAdapter Client { get; }
        INetworkStreamAdapter GetStream();
    }
}
