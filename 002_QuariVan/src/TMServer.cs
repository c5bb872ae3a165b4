using NLog;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace QuariVan
{
    /// <summary>
    /// One listener per configured address and port, with a dedicated thread for each accepted
    /// connection.
    /// </summary>
    public class TMServer : ITMServer
    {
        private static NLog.ILogger logger = LogManager.GetCurrentClassLogger();
        // how long to wait for outstanding per-message handler tasks before closing a connection
        internal static TimeSpan PendingHandlersWait = TimeSpan.FromSeconds(30);
        private ITcpListenerAdapter server;
        private string _ip;
        private int _port;
        // set when the server is being shut down deliberately, so the listener exiting on the
        // resulting exception is not logged as a fault
        private volatile bool _stopping;

        public event OnGprsClientConnectionAccepted _gprsClientConnectionAccepted;
        public event OnGprsStarted _gprsStarted;
        public event OnGprsClientReceivedData _gprsClientReceivedData;
        public event OnGprsClientDisconnected _gprsClientDisconnected;

        public TMServer(string ip, int port)
            : this(ip, port, new TcpConnectionOptions())
        {
        }

        public TMServer(string ip, int port, TcpConnectionOptions options)
        {
            _ip = ip;
            _port = port;
            // A malformed or missing address throws here, at construction, before Start is ever
            // called.
            IPAddress localAddr = IPAddress.Parse(_ip);
            server = new TcpListenerAdapter(localAddr, _port, options);
        }

        public void Start()
        {
            // Bound here, so a port that is taken fails the start instead of the thread.
            server.Start();

            // start new server thread
            var serverThread = new System.Threading.Thread(() =>
            {
                // start listener thread
                StartListener();
                return;
            });

            serverThread.Start();

            if (_gprsStarted != null) {
                _gprsStarted(this);
            }
        }

        event OnGprsClientConnectionAccepted ITMServer.GprsClientConnectionAccepted
        {
            add
            {
                _gprsClientConnectionAccepted += value;
            }

            remove
            {
                _gprsClientConnectionAccepted -= value;
            }
        }
        event OnGprsStarted ITMServer.GprsStarted
        {
            add
            {
                _gprsStarted += value;
            }

            remove
            {
                _gprsStarted -= value;
            }
        }

        event OnGprsClientReceivedData ITMServer.GprsClientReceivedData
        {
            add
            {
                _gprsClientReceivedData += value;
            }

            remove
            {
                _gprsClientReceivedData -= value;
            }
        }

        event OnGprsClientDisconnected ITMServer.GprsClientDisconnected
        {
            add
            {
                _gprsClientDisconnected += value;
            }

            remove
            {
                _gprsClientDisconnected -= value;
            }
        }

        public void Stop()
        {
            // Set before stopping, so the SocketException that the blocked AcceptTcpClient throws
            // is seen as shutdown.
            _stopping = true;
            server.Stop();
        }
	    public void StartListener()
        {
            try
            {
                while (true)
                {
                    // blocking call to retrieve a new client
                    var tcpClient = server.AcceptTcpClient();
                    // Virtual so derived servers can supply their own client type, which must
                    // still be a TMClient because HandleClient casts to it.
                    ITMClient tmClient = initializeTmClient(tcpClient);

                    if (_gprsClientConnectionAccepted != null)
                    {
                        _gprsClientConnectionAccepted(this, tmClient);
                    }

                    // create thread to handle incoming connection; a background one, so that a
                    // device still connected does not keep the process alive once the host stops
                    var thread = new Thread(HandleClient) { IsBackground = true };
                    thread.Start(tmClient);
                }
            }
            catch (SocketException ex)
            {
                // Any accept failure ends the loop; after an unplanned one the listener is stopped
                // and not restarted.
                if (!_stopping)
                {
                    logger.Error($"{_ip}:{_port} listener SocketException: {ex.Message}");
                    server.Stop();
                }
            }
        }

        public void HandleClient(object args)
        {
            var client = (TMClient)args;
            var bytes = new byte[1024]; // 1k buffer
            int bytesRead;

            // Running handlers inline would hold up reading while they work, so hand
            // each message off to a task and keep reading; each task is chained on the previous
            // one, so one connection's handlers run one after another in arrival order.
            Task pending = Task.CompletedTask;

            try
            {
                // Read returns 0 when the device closes its side, which ends the loop normally.
                while ((bytesRead = client.Stream.Read(bytes, 0, bytes.Length)) != 0)
                {
                    // Copied because the next Read reuses bytes while this chunk's task may still
                    // be running.
                    var data = new byte[bytesRead];
                    Buffer.BlockCopy(bytes, 0, data, 0, bytesRead);

                    if (_gprsClientReceivedData != null)
                    {
                        pending = pending.ContinueWith(_ =>
                        {
                            try
                            {
                                // Each chunk is whatever one Read returned, so a device message
                                // may arrive split or merged.
                                var tmdata = new TMClientReceivedData(client, data);
                                _gprsClientReceivedData(this, tmdata);
                            }
                            catch (Exception ex)
                            {
                                logger.Error($"Exception: {ex.ToString()}");
                            }
                        }, TaskScheduler.Default);
                    }
                }
            }
            catch (System.IO.IOException ex)
            {
                // An idle device may keep the socket connected while sending nothing:
                // the read times out (SocketError.TimedOut). That is an idle-timeout
                // close, not a connection fault.
                if (ex.InnerException is SocketException socketEx &&
                    socketEx.SocketErrorCode == SocketError.TimedOut)
                {
                    logger.Info($"{client.RemoteEndPoint} closing silent connection: {ex.Message}");
                }
                else
                {
                    logger.Warn($"Exception: {ex.Message}");
                }
            }
            catch (Exception e)
            {
                logger.Error($"Exception: {e.ToString()}");
            }
            finally
            {
                waitForHandlers(pending);

                // Raised once this connection's handlers are done.
                if (_gprsClientDisconnected != null)
                {
                    try
                    {
                        _gprsClientDisconnected(this, client);
                    }
                    catch (Exception handlerEx)
                    {
                        logger.Error($"Disconnect handler exception: {handlerEx.ToString()}");
                    }
                }

                try
                {
                    // Connection may be null, hence the conditional call.
                    client.Connection?.Close();
                }
                catch (Exception ex)
                {
                    logger.Warn($"Close failed: {ex.Message}");
                }
            }
        }

        // Waits for the handlers still in flight for this connection.
        private static void waitForHandlers(Task pending)
        {
            try
            {
                // After PendingHandlersWait (30 s) the disconnect and close go ahead even if
                // handlers are still running; the false result is ignored.
                pending.Wait(PendingHandlersWait);
            }
            catch (Exception)
            {
                // a failed handler does not stop the close; it surfaces in its own log entry
            }
        }

        protected virtual ITMClient initializeTmClient(ITcpClientAdapter tcpClient)
        {
            return new TMClient(tcpClient);
        }
    }
}
