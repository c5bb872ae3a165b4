/*
 * Wraps a TcpClient, creating its socket and stream adapters once in either constructor, so Client
 * and GetStream always hand back the same instances.
 */
using System;
using System.Net.Sockets;

namespace QuariVan;

public class TcpClientAdapter : ITcpClientAdapter
{
    private ISocketAdapter _client;
    private INetworkStreamAdapter _networkStream;
    private TcpClient _tcpClient;
    public ISocketAdapter Client { 
        get
        {
            return _client;
        } 
    }
    
    public void Close()
    {
        _tcpClient.Close();
    }
    
    public TcpClientAdapter(TcpClient client)
    {
        _tcpClient = client;
        _client = new SocketAdapter(_tcpClient.Client);
        _networkStream = new NetworkStreamAdapter(_tcpClient.GetStream());
    }
    
    /// <summary>
    /// The TcpClient(host, port) constructor connects synchronously and throws a SocketException if
    /// the connection fails, so no adapter is built in that case.
    /// </summary>
    public TcpClientAdapter(String ip, int port)
    {
        _tcpClient = new TcpClient(ip, port);
        _client = new SocketAdapter(_tcpClient.Client);
        _networkStream = new NetworkStreamAdapter(_tcpClient.GetStream());
    }
    
    public INetworkStreamAdapter GetStream()
    {
        return _networkStream;
    }
}
