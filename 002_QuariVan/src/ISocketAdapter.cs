using System.Net;
using System.Net.Sockets;

namespace QuariVan;

/// <summary>
/// Abstraction for TCP client to allow mocking in tests.
/// </summary>
public interface ISocketAdapter
{
    bool Connected { get; }
    EndPoint? RemoteEndPoint { get; }
    /// <summary>
    /// Socket.Connected reflects only the last socket operation, so a separate polling check is
    /// also available.
    /// </summary>
    bool IsConnectedByPolling();
}
