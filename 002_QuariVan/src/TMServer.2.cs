/*
 * Runs a TCP listener that accepts clients on a dedicated thread and starts one thread per client
 * to read its stream, reporting each step through four events. Start binds the listener and spawns
 * the accept loop. StartListener wraps each accepted connection through initializeTmClient and
 * raises the accepted event before that client's reader thread starts. HandleClient copies every
 * chunk it reads, dispatches the data event on the thread pool, and raises the disconnected event
 * when reading ends. Stop sets _stopping before stopping the listener, so a SocketException from
 * the stopped accept is not logged as an error.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace QuariVan
{
    public class TMServer : ITMServer
    {
        private ITcpListenerAdapter server;
        private string _ip;
        private int _port;
        /// <summary>
        /// This is volatile because it is written by the thread calling Stop and read by the accept
        /// thread.
        /// </summary>
        private volatile bool _stopping = false;

        public event OnGprsClientConnectionAccepted _gprsClientConnectionAccepted;
        public event OnGprsStarted _gprsStarted;
        public event OnGprsClientReceivedData _gprsClientReceivedData;
        public event OnGprsClientDisconnected _gprsClientDisconnected;

        private static NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        public TMServer(string ip, int port)
        {
            _ip = ip;
            _port = port;
            // IPAddress.Parse throws on a null or malformed address, so a bad configured IP fails
            // here, before Start is ever called.
            IPAddress ipAddress = IPAddress.Parse(_ip);
            server = new TcpListenerAdapter(ipAddress, _port);
        }

        public void Start()
        {
            // Bound here, so a port that is taken fails the start; accepting runs on its own
            // thread so Start returns at once.
            server.Start();
            Thread ThreadListener = new Thread(delegate ()
            {
                StartListener();
            });

            ThreadListener.Start();
            if (_gprsStarted != null)
            {
                _gprsStarted(this);
            }
        }

        /// <summary>
        /// Interface subscriptions are combined into the same public event fields, so handlers
        /// added through ITMServer or directly on TMServer are all invoked.
        /// </summary>
        event OnGprsClientConnectionAccepted ITMServer.GprsClientConnectionAccepted
        {
            add
            {
                _gprsClientConnectionAccepted = (OnGprsClientConnectionAccepted)Delegate.Combine(_gprsClientConnectionAccepted, value);
            }

            remove
            {
                _gprsClientConnectionAccepted = (OnGprsClientConnectionAccepted)Delegate.Remove(_gprsClientConnectionAccepted, value);
            }
        }

        event OnGprsStarted ITMServer.GprsStarted
        {
            add
            {
                _gprsStarted = (OnGprsStarted)Delegate.Combine(_gprsStarted, value);
            }

            remove
            {
                _gprsStarted = (OnGprsStarted)Delegate.Remove(_gprsStarted, value);
            }
        }

        event OnGprsClientReceivedData ITMServer.GprsClientReceivedData
        {
            add
            {
                _gprsClientReceivedData = (OnGprsClientReceivedData)Delegate.Combine(_gprsClientReceivedData, value);
            }

            remove
            {
                _gprsClientReceivedData = (OnGprsClientReceivedData)Delegate.Remove(_gprsClientReceivedData, value);
            }
        }

        event OnGprsClientDisconnected ITMServer.GprsClientDisconnected
        {
            add
            {
                _gprsClientDisconnected = (OnGprsClientDisconnected)Delegate.Combine(_gprsClientDisconnected, value);
            }

            remove
            {
                _gprsClientDisconnected = (OnGprsClientDisconnected)Delegate.Remove(_gprsClientDisconnected, value);
            }
        }

        public void Stop()
        {
            _stopping = true;
            server.Stop();
        }

        public void StartListener()
        {
            try
            {
                while (true)
                {
                    ITcpClientAdapter newConn = server.AcceptTcpClient();
                    ITMClient clientInfo = initializeTmClient(newConn);

                    // This is raised on the accept thread before the reader thread starts, so
                    // handlers see the client before any of its data.
                    if (_gprsClientConnectionAccepted != null)
                        _gprsClientConnectionAccepted(this, clientInfo);

                    Thread ThreadClient = new Thread(HandleClient);
                    ThreadClient.Start(clientInfo);
                }
            }
            catch (SocketException ex)
            {
                if (!_stopping)
                {
                    logger.Error($"{_ip}:{_port} listener SocketException: {ex.Message}");
                    server.Stop();
                }
            }
        }

        public void HandleClient(object args)
        {
            // The cast requires initializeTmClient, including any override, to return a TMClient
            // or a subclass of it.
            TMClient client = (TMClient)args;
            Byte[] rawData = new byte[1024];

            int recBytes = 0;
            try
            {
                // Read returns 0 when the peer closes the connection, which ends the loop
                // normally.
                while ((recBytes = client.Stream.Read(rawData, 0, rawData.Length)) != 0)
                {
                    // Each chunk is copied to an exact-size array because rawData is reused by the
                    // next Read while the handler task may still be running; a 300-byte read
                    // yields a 300-byte array.
                    byte[] data = new byte[recBytes];
                    Buffer.BlockCopy(rawData, 0, data, 0, recBytes);
                    if (_gprsClientReceivedData != null)
                    {

                        // Handlers run on the thread pool, so chunks from one client may be
                        // processed concurrently. Handler exceptions are logged inside the task
                        // and do not end the read loop.
                        Task.Run(() =>
                        {
                            try
                            {
                                TMClientReceivedData dataObj = new TMClientReceivedData(client, data);
                                _gprsClientReceivedData(this, dataObj);
                            }
                            catch (Exception ex)
                            {

                                logger.Error($"Exception: {ex.ToString()}");
                            }
                        });
                    }
                }
            }
            catch (System.IO.IOException ex)
            {
                logger.Warn($"Exception: {ex.Message}");
            }
            catch (Exception ex)
            {
                logger.Error($"Exception: {ex.ToString()}");
                client.Connection.Close();
            }
            finally
            {
                // This runs after a normal close, an I/O failure or any other exception, so the
                // disconnected event is raised once per client thread.
                if (_gprsClientDisconnected != null)
                {
                    try
                    {
                        _gprsClientDisconnected(this, client);
                    }
                    catch (Exception ex)
                    {
                        logger.Error($"Disconnect handler exception: {ex.ToString()}");
                    }
                }
            }
        }

        /// <summary>
        /// Overriding this changes the client object handed to the accepted event, the data events
        /// and HandleClient.
        /// </summary>
        protected virtual ITMClient initializeTmClient(ITcpClientAdapter tcpClient)
        {
            return new TMClient(tcpClient);
        }
    }
}
