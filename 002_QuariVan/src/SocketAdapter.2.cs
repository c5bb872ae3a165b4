/*
 * Thin wrapper over a Socket that passes through Connected and RemoteEndPoint and adds a polled
 * liveness check.
 */
using System.Net;
using System.Net.Sockets;

namespace QuariVan;

public class SocketAdapter : ISocketAdapter
{
    private Socket _socket;
    public SocketAdapter(Socket socket)
    {
        _socket = socket;  
    }
    public bool Connected
    {
        get
        {
            return _socket.Connected;
        }
    }   
    public EndPoint RemoteEndPoint
    {
        get
        {
            return _socket.RemoteEndPoint;
        }
    }
    /// <summary>
    /// Poll waits 1 ms. A socket that is readable but has zero bytes available means the peer
    /// closed the connection.
    /// </summary>
    public bool IsConnectedByPolling()
    {
        var selectRead = _socket.Poll(1000, SelectMode.SelectRead);
        var availableIsZero = _socket.Available == 0;
        if ((selectRead && availableIsZero))
        {
            //Connection has been dropped
            return false;
        }
        return true;
    }
}
