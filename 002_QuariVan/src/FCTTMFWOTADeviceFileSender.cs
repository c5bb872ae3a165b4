/*
 * Pushes a firmware file to one connected device packet by packet, tracking progress in a
 * lock-guarded index that the public Index setter can move to resend from another packet. Send
 * runs the whole loop on the caller's thread and turns any exception into the Error status. The
 * loop ends on a lost connection with Disconnected, or sets Finished once the index passes the
 * last packet. An outside index change makes the loop pause 16 seconds before resending from the
 * new value. LastActivityTimestamp is refreshed on each send and reset.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace QuariVan
{
    public class FCTTMFWOTADeviceFileSender : IFWOTADeviceFileSender
    {
        private ITMClient _tmClient;
        private string _deviceIdentifier;
        private int _index;
        private ITramigoFwFile _pelvotraFwFile;
        private int _nextIndex;
        private DeviceFwOtaStatus _status;
        private NLog.ILogger _logger;
        /// <summary>
        /// Guards _index and _nextIndex where they are updated; the Index getter and the loop
        /// condition read _index without taking it.
        /// </summary>
        private object _indexLock = new object();
        private DateTime _lastActivityTimestamp;

        public FCTTMFWOTADeviceFileSender(ITMClient tmClient, ITramigoFwFile pelvotraFwFile, ILoggerFactory _loggerFactory, string deviceIdentifier)
        {
            _tmClient = tmClient;
            _deviceIdentifier = deviceIdentifier;
            _pelvotraFwFile = pelvotraFwFile;
            _lastActivityTimestamp = DateTime.UtcNow;
            _logger = _loggerFactory.getLogger(this);
            _status = DeviceFwOtaStatus.NotStarted;

            lock (_indexLock)
            {
                _index = 0;
            }
        }

        public string DeviceIdentifier
        {
            get { return _deviceIdentifier; }
        }

        public int Index
        {
            get { return _index; }
            // Setting this during a transfer counts as a reset: the loop waits 16 seconds, then
            // sends from the new value.
            set
            {
                lock (_indexLock)
                {
                    _index = value;
                }
            }
                
        }

        public DeviceFwOtaStatus Status
        {
            get { return _status; }
        }

        public ITMClient TMClient
        {
            get { return _tmClient; }
        }

        public DateTime LastActivityTimestamp
        {
            get { return _lastActivityTimestamp; }
        }

        /// <summary>
        /// Blocks for the whole transfer, with at least 4 seconds per packet; 100 packets take over
        /// 400 seconds.
        /// </summary>
        public void Send()
        {
            string peer = _tmClient.RemoteEndPoint;
            try
            {
                sendSync();
            }
            catch (Exception e)
            {
                _status = DeviceFwOtaStatus.Error;
                _logger.Error($"{peer} | {_deviceIdentifier} : ERROR FW OTA, {e.Message}");
                _logger.Error($"{peer} | {_deviceIdentifier} : {e.StackTrace}");
            }
        }

        private void sendSync()
        {
            lock (_indexLock)
            {
                // _nextIndex holds the index the loop expects next, so a change made from outside
                // shows up as a mismatch in the send loop.
                _nextIndex = _index;
            }
            _status = DeviceFwOtaStatus.Start;
            string peer = _tmClient.RemoteEndPoint;
            _logger.Info($"{peer} | {_deviceIdentifier} : STARTING FW OTA");
            _lastActivityTimestamp = DateTime.UtcNow;

            // _pelvotraFwFile.PacketSize is used as the number of packets, so valid indices run
            // from 0 to PacketSize - 1.
            while (_index < _pelvotraFwFile.PacketSize)
            {
                // Connected only reflects the last socket operation, so IsConnectedByPolling is
                // checked as well; if either fails, the loop ends with Disconnected.
                if (!_tmClient.Connection.Client.Connected || !_tmClient.Connection.Client.IsConnectedByPolling())
                {
                    _status = DeviceFwOtaStatus.Disconnected;
                    _logger.Info($"{peer} | {_deviceIdentifier} : DEVICE DISCONNECTED ");
                    break;
                }

                int current;
                lock (_indexLock)
                {
                    current = _index;
                }
                byte[] packet = _pelvotraFwFile.GetPacketAtIndex(current);
                _status = DeviceFwOtaStatus.OnGoing;

                // A mismatch means Index was set from outside. For example, if 40 was expected and
                // Index became 10, the loop waits, then sends packet 10. If Index moved again
                // during the wait, the loop starts over with the newest value.
                if (_nextIndex != current)
                {
                    _logger.Info($"{peer} | {_deviceIdentifier} : INDEX RESET from {_nextIndex} to {current}");
                    _lastActivityTimestamp = DateTime.UtcNow;
                    Thread.Sleep(16000);
                    if (_index != current)
                    {
                        continue;
                    }
                }

                _logger.Info($"{peer} | {_deviceIdentifier} : SENDING PACKET {current}");
                _tmClient.Send(packet);
                _lastActivityTimestamp = DateTime.UtcNow;
                lock (_indexLock)
                {
                    // The index only advances if no reset arrived during the send. Otherwise the
                    // outside value is kept, and _nextIndex no longer matches it, which sends the
                    // next pass through the reset branch.
                    if (_index == current)
                    {
                        _index = current + 1;
                    }
                    _nextIndex = current + 1;
                }

                Thread.Sleep(4000);
            }
            
            // A break on disconnect leaves the index below the packet count, so Disconnected
            // stays; with zero packets the loop never runs and status goes from Start straight to
            // Finished.
            if (_index >= _pelvotraFwFile.PacketSize)
            {
                _status = DeviceFwOtaStatus.Finished;
            }
        }
    }
}
