namespace QuariVan;

/// <summary>
/// Abstraction for TcpClient to allow mocking in tests.
/// </summary>
public interface ITcpClientAdapter
{
    void Close();
    /// <summary>
    /// Connection state is read through Client; data goes through GetStream.
    /// </summary>
    ISocketAdapter Client { get; }
    INetworkStreamAdapter GetStream();
}
