/*
 * Wraps a TcpListener. Start must come before AcceptTcpClient, which blocks until a client
 * connects and returns it wrapped in a TcpClientAdapter.
 */
using System.Net;
using System.Net.Sockets;

namespace QuariVan;

public class TcpListenerAdapter : ITcpListenerAdapter
{
    private TcpListener _tcpListener;

    public TcpListenerAdapter(IPAddress localAddr, int port)
    {
        _tcpListener = new TcpListener(localAddr, port);
    }
    
    public ITcpClientAdapter AcceptTcpClient()
    {
        return new TcpClientAdapter(_tcpListener.AcceptTcpClient());
    }
    
    public void Start()
    {
        _tcpListener.Start();
    }
    
    public void Stop()
    {
        _tcpListener.Stop();
    }
}
