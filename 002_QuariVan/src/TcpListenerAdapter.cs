/*
 * Listens for TCP connections and applies TcpConnectionOptions to each accepted client before
 * wrapping it in a TcpClientAdapter. A client whose options fail to apply is still returned, and
 * the failure is logged as a warning only the first time for this listener. Start must be called
 * before AcceptTcpClient.
 */
using System;
using System.Net;
using System.Net.Sockets;
using NLog;

namespace QuariVan
{
    public class TcpListenerAdapter : ITcpListenerAdapter
    {
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        TcpListener _tcpListener;

        private readonly TcpConnectionOptions _options;

        // Logged at most once: a warning on every accepted connection would
        // flood the log.
        private bool _optionsFailureLogged;

        public TcpListenerAdapter(IPAddress localAddr, int port) : this(localAddr, port, new TcpConnectionOptions())
        {
        }

        public TcpListenerAdapter(IPAddress localAddr, int port, TcpConnectionOptions options)
        {
            _tcpListener = new TcpListener(localAddr, port);
            // A null options argument falls back to the defaults: keepalive after 900 seconds and
            // no idle read timeout.
            _options = options ?? new TcpConnectionOptions();
        }

        public ITcpClientAdapter AcceptTcpClient()
        {
            TcpClient client = _tcpListener.AcceptTcpClient();

            try
            {
                applyOptions(client, _options);
            }
            catch (Exception e)
            {
                // Only the first failure is logged; later ones pass without a message.
                if (!_optionsFailureLogged)
                {
                    _optionsFailureLogged = true;
                    _logger.Warn("Could not set keepalive/idle timeout on accepted connections: " + e.Message);
                }
            }

            return new TcpClientAdapter(client);
        }

        /// <summary>
        /// Idle timeout maps onto ReceiveTimeout, so a blocking read on a silent
        /// client throws instead of waiting forever. Keepalive is enabled with the
        /// configured idle time, probe interval and probe count.
        /// </summary>
        internal static void applyOptions(TcpClient client, TcpConnectionOptions options)
        {
            // Seconds become milliseconds: a 120-second idle timeout gives a ReceiveTimeout of
            // 120000. This is set first, so it stays in place even if a keepalive option below
            // throws.
            if (options.IdleTimeoutSeconds > 0)
                client.ReceiveTimeout = options.IdleTimeoutSeconds * 1000;

            if (options.KeepAliveIdleSeconds > 0)
            {
                Socket socket = client.Client;
                // With the defaults of 900, 30 and 4, a silent dead peer is given up on after
                // roughly 900 + 30 × 4 = 1020 seconds.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, options.KeepAliveIdleSeconds);
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, options.KeepAliveIntervalSeconds);
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, options.KeepAliveRetryCount);
            }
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
}
