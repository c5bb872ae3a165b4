namespace QuariVan;

/// <summary>
/// Abstraction for network streams to allow mocking in tests.
/// </summary>
public interface INetworkStreamAdapter
{
    void Write(byte[] buffer, int offset, int size);
    /// <summary>
    /// Same argument order as Stream.Read: the buffer, then the offset and count within it.
    /// </summary>
    int Read(byte[] buffer, int offset, int size);
}
