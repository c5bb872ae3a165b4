namespace QuariVan;

/// <summary>
/// Abstraction for TcpListener to allow mocking in tests.
/// </summary>
public interface ITcpListenerAdapter
{
    void Start();
    void Stop();
    /// <summary>
    /// Returns the adapter type, so accepted connections can also be mocked in tests.
    /// </summary>
    ITcpClientAdapter AcceptTcpClient();
}
