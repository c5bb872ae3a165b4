/*
 * Receives GPRS data from tracker devices through an ITMServer, splits it into packets and hands
 * each valid text packet to a per-IMEI ingress queue, acknowledging a packet only after the queue
 * accepts it. StartAsync loads an optional firmware file, registers the listening modem, wires the
 * server events and starts the server; Dispose stops it and StopAsync publishes disconnects. Text
 * data flows from GprsClientReceivedData through doAppendIncompletePackets, which joins packet
 * fragments held on the client for up to 160 seconds, into processData. processData resolves the
 * device, acks pings and repeated sequence numbers, then enqueues, acks and sends pending outbound
 * messages. Clients in binary mode take the YModem path in processBinaryData instead, streaming
 * firmware packets and publishing OTA progress.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using NLog;
using QuariVan.EF;
using QuariVan.EFCache;
using Device = QuariVan.EF.Device;

namespace QuariVan
{
    public class TramigoIngressService : TMService, IHostedService, IDisposable
    {
        /// <summary>
        /// Passed with the listen port to checkModemExists at start-up so the listener itself is
        /// registered as a modem.
        /// </summary>
        private const string MODEM_IMEI = "#GPRSServer#";
        private const string INGRESS_QUEUE_NAME = "Tramigo";
        private const string QUEUE_KEY_CONFIG = "TramigoQueueKey";
        /// <summary>
        /// Combined with the device ID to form the cache key, e.g. device 42 gives
        /// "device_last_processed_42", which holds the last enqueued sequence number.
        /// </summary>
        private const string DEVICE_PREFIX = "device_last_processed_";
        /// <summary>
        /// A stored fragment older than this many seconds is replaced by the next incomplete packet
        /// instead of being joined to it.
        /// </summary>
        private const int WAIT_PACKET_PARTS_SECONDS = 160;

        /// <summary>
        /// Stays null when ServiceTramigoFW is empty or holds no *.fw file; processData then
        /// refuses to start a firmware transfer.
        /// </summary>
        TramigoFwFile _fwFile;
        ITMServer _server;

        private readonly ITMServerFactory _tmServerFactory;
        private readonly ILoggerFactory _loggerFactory;
        private readonly IDeviceRepository _deviceRepository;
        private readonly IModemRepository _modemRepository;
        private readonly IOutboundMessageService _outboundMessageService;

        // Per-IMEI ingress queue.
        private readonly IIngressQueue<TramigoIngressMessage> _queue;

        public TramigoIngressService(IConfiguration config, ICache localCache, ITMServerFactory tmServerFactory, ILoggerFactory loggerFactory,
            IDeviceRepositoryFactory deviceRepositoryFactory, IModemRepository modemRepository, IMQ mq,
            IOutboundMessageServiceFactory outboundMessageServiceFactory, IPublishConnectionStatus publishConnectionStatus,
            IIngressQueueFactory ingressQueueFactory)
            : base(config)
        {
            _localCache = localCache;

            _tmServerFactory = tmServerFactory;
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.getLogger(this);
            _modemRepository = modemRepository;
            _mq = mq;
            _publishConnectionStatus = publishConnectionStatus;
            _deviceRepository = deviceRepositoryFactory.make(this);
            _outboundMessageService = outboundMessageServiceFactory.make(this);
            // The queue key comes from the TramigoQueueKey setting and is read once at
            // construction.
            _queue = ingressQueueFactory.Create<TramigoIngressMessage>(INGRESS_QUEUE_NAME, config[QUEUE_KEY_CONFIG]);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            string fwFilePath = _config["ServiceTramigoFW"];

            if (!string.IsNullOrEmpty(fwFilePath) && FileHelper.GetFirstFileInfo(fwFilePath, "*.fw") != null)
            {
                _fwFile = new TramigoFwFile(fwFilePath);
            }

            string listenPortTramigo = _config["ListenPortTramigo"];

            // Runs before the server starts, so the listener modem exists before any client data
            // is handled.
            _modemRepository.checkModemExists(MODEM_IMEI, listenPortTramigo, true);

            _logger = _loggerFactory.getLogger(this);
            _server = _tmServerFactory.getServer(_config, this);

            // Handlers are attached before Start so that no early event is missed; a disconnect
            // runs the status publish first, then the log handler, in attach order.
            _server.GprsStarted += GprsStarted;
            _server.GprsClientConnectionAccepted += GprsClientConnectionAccepted;
            _server.GprsClientReceivedData += GprsClientReceivedData;
            _server.GprsClientDisconnected += onClientDisconnectedPublishStatus;
            _server.GprsClientDisconnected += GprsClientDisconnected;
            _server.Start();

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Only publishes disconnect status; the server itself is stopped in Dispose.
            publishDisconnectAll();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // _server is still null if StartAsync never ran.
            if (_server != null)
            {
                _server.Stop();
            }
        }

        private void GprsStarted(object sender)
        {
            string listenPortTramigo = _config["ListenPortTramigo"];
            _logger.Info("TMG Server Started on port {0}", listenPortTramigo);
        }

        private void GprsClientConnectionAccepted(object sender, object args)
        {
            var client = args as ITMClient;
            string remoteEP = client != null ? client.RemoteEndPoint : "UNKNOWN";
            string imei = client != null && !string.IsNullOrEmpty(client.IMEI) ? client.IMEI : "?";
            _logger.Info("Client connected: {0} (IMEI={1})", remoteEP, imei);
        }

        private void GprsClientDisconnected(object sender, object args)
        {
            var client = args as ITMClient;
            string remoteEP = client != null ? client.RemoteEndPoint : "UNKNOWN";
            string imei = client != null && !string.IsNullOrEmpty(client.IMEI) ? client.IMEI : "?";
            DateTime now = DateTime.UtcNow;
            // When args is not an ITMClient, connectedAt is set to now, so the logged duration is
            // zero.
            DateTime connectedAt = client != null ? client.ConnectedAt : now;
            TimeSpan duration = now - connectedAt;
            _logger.Info("Client disconnected: {0} (IMEI={1}) connectedAt={2:yyyy-MM-dd HH:mm:ss.fff}Z disconnectedAt={3:yyyy-MM-dd HH:mm:ss.fff}Z duration={4}",
                remoteEP, imei, connectedAt, now, duration);
        }

        private void GprsClientReceivedData(object sender, TMClientReceivedData args)
        {
            if (args == null || args.Client == null)
            {
                _logger.Warn("GprsClientReceivedData fired with null args/client; skipping");
                return;
            }
            string remoteEP = args.Client.RemoteEndPoint.ToString();
            var client = (ITramigoClient)args.Client;
            string imei = !string.IsNullOrEmpty(args.Client.IMEI) ? args.Client.IMEI : "?";
            int dataLen = args.Data != null ? args.Data.Length : 0;
            string mode = client.IsBinaryMode ? "binary" : "text";
            _logger.Info("{0} (IMEI={1}, mode={2}) Received {3} bytes: {4}", remoteEP, imei, mode, dataLen, args.DataString);

            // Binary-mode clients are in a firmware transfer, so their bytes skip text packet
            // splitting entirely.
            if (client.IsBinaryMode)
            {
                _logger.Info("{0} (IMEI={1}) Routing to binary processor", remoteEP, imei);
                processBinaryData(sender, args);
                return;
            }

            List<TramigoReceivedData> tDataList = TramigoReceivedData.NormalizeData(args);
            _logger.Info("{0} (IMEI={1}) Normalized into {2} packet(s)", remoteEP, imei, tDataList?.Count ?? 0);

            // The last normalized packet may have been cut off at the read boundary. It is
            // removed, passed through fragment joining, split again and appended back. For
            // example, with three packets where the third is half received, two are processed now
            // and the third is held on the client.
            TramigoReceivedData lastTData = tDataList?.Count > 0 ? tDataList.Last() : null;

            if (lastTData != null)
            {
                tDataList.RemoveAt(tDataList.Count - 1);
                doAppendIncompletePackets(lastTData);
                List<TramigoReceivedData> tLastDataList = TramigoReceivedData.NormalizeData(lastTData);
                tDataList.AddRange(tLastDataList);
            }

            int validCount = tDataList.Count(d => d.IsValid);
            int invalidCount = tDataList.Count - validCount;
            _logger.Info("{0} (IMEI={1}) Processing {2} valid, {3} invalid packet(s)", remoteEP, imei, validCount, invalidCount);

            // Invalid packets are dropped here; their bytes have already been stored on the client
            // by doAppendIncompletePackets when needed.
            foreach (TramigoReceivedData tdata in tDataList)
            {
                if (tdata.IsValid)
                {
                    processData(sender, tdata);
                }
            }
        }

        private void doAppendIncompletePackets(TramigoReceivedData tdata)
        {
            // A complete packet needs no joining, and any stored fragment is left untouched.
            if (tdata.IsValid)
            {
                return;
            }
            string remoteEndpoint = tdata.Client.RemoteEndPoint.ToString();
            if (remoteEndpoint == "UNKNOWN")
            {
                return;
            }

            var client = (ITramigoClient)tdata.Client;
            bool withinTimeframe = false;
            byte[] storedData = null;
            // With nothing stored, withinTimeframe stays false, so the data falls to the last
            // branch and starts a fresh fragment.
            if (client.IncompleteData.HasData)
            {
                storedData = client.IncompleteData.GetData();
                DateTime dateSet = client.IncompleteData.DateSet.Value;
                TimeSpan elapsed = DateTime.Now - dateSet;
                // For example, a fragment stored 100 seconds ago gives true; one stored 200
                // seconds ago gives false and is overwritten.
                withinTimeframe = elapsed.TotalSeconds < WAIT_PACKET_PARTS_SECONDS;
            }

            // An invalid packet that still starts with a valid header begins a new packet, so it
            // replaces the stored fragment rather than being appended to it.
            if (withinTimeframe && tdata.IsValidHeader)
            {
                _logger.Info("New valid header packet for " + remoteEndpoint + ": " + tdata.DataString);

                client.IncompleteData.SetData(tdata.Data);
            }
            else if (withinTimeframe)
            {
                // Prepend changes tdata itself, so the caller's later NormalizeData sees the
                // joined bytes. Here the joined data is split again, and every still-invalid piece
                // is collected as the new stored fragment.
                tdata.Prepend(storedData);
                List<TramigoReceivedData> tdatas = TramigoReceivedData.NormalizeData(tdata);
                List<byte> incompleteDataList = new List<byte>();
                foreach (TramigoReceivedData tdataTemp in tdatas)
                {
                    if (!tdataTemp.IsValid)
                    {
                        incompleteDataList.AddRange(tdataTemp.Data);
                    }
                }
                // has more incomplete packets
                if (incompleteDataList.Count() > 0)
                {
                    _logger.Info("INCOMPLETE packet for " + remoteEndpoint + ": " + tdata.DataString);
                    client.IncompleteData.ReplaceData(incompleteDataList.ToArray());
                }
                else
                {
                    _logger.Info("Packet complete for " + remoteEndpoint + ": " + tdata.DataString);

                    client.IncompleteData.ClearData();
                }
            }
            else
            {
                _logger.Info("New incomplete packet for " + remoteEndpoint + ": " + tdata.DataString);

                client.IncompleteData.SetData(tdata.Data);
            }
        }

        private bool isSequenceNumberProcessed(Device device, TramigoProcessedData header)
        {
            // Only the single last sequence number per device is kept, so only a repeat of that
            // one number is caught. For example, with 17 cached, packet 17 is a duplicate but
            // packet 16 is processed again.
            int? seqNumber = _localCache.Get<int?>(DEVICE_PREFIX + device.ID.ToString());
            return seqNumber.HasValue && seqNumber.Value == header.SequenceNumber;
        }

        private void cacheSequenceNumber(Device device, TramigoProcessedData header)
        {
            // Called only after a successful enqueue, so a rejected packet is never marked as
            // processed.
            _localCache.Cache(DEVICE_PREFIX + device.ID.ToString(), header.SequenceNumber);
        }

        private void processData(object sender, TramigoReceivedData args)
        {
            try
            {
                // TramigoProcessor.ProcessData may switch the client to binary mode, and the same
                // data then drives the first binary step at once.
                if (TramigoYModemProcessor.IsYModemData(args))
                {
                    if (_fwFile == null)
                    {
                        _logger.Warn("{0} No firmware file to send; the client stays in text mode", args.Client.RemoteEndPoint);
                        return;
                    }

                    TramigoProcessor.ProcessData(args);

                    if (((ITramigoClient)args.Client).IsBinaryMode)
                    {
                        processBinaryData(sender, args);
                    }
                    return;
                }

                TramigoProcessedData header = TramigoProcessor.ProcessHeader(args.Data);
                // Packets without a sender ID return without an ack.
                if (header == null || string.IsNullOrEmpty(header.SenderID))
                {
                    return;
                }

                string formattedIMEI = header.SenderID.getFormattedImei(EDeviceType.TRAMIGO);

                var device = _deviceRepository.getOrAddDevice(formattedIMEI, EDeviceType.TRAMIGO);
                if (device == null)
                {
                    return;
                }

                // Every identified packet republishes connected status. The client's IMEI is set
                // once here, so later log lines and disconnect messages can show it.
                publishConnected(args.Client, device);

                if (string.IsNullOrEmpty(args.Client.IMEI))
                {
                    args.Client.IMEI = device.IMEI;
                }

                LogHelper.GetLoggerForDevice(device.ID.ToString()).Info(args.DataString);

                // Pings are acked and trigger outbound delivery, but they are never queued or
                // recorded as a sequence number.
                if (TramigoProcessor.IsPing(header))
                {
                    ack(args);
                    sendPendingOutboundSms(device, header, args);
                    return;
                }
                // A repeat is still acked so that the device stops resending it, but it is not
                // queued a second time.
                if (isSequenceNumberProcessed(device, header))
                {
                    _logger.Info("Previously processed: " + header.SequenceNumber);
                    ack(args);
                    sendPendingOutboundSms(device, header, args);
                    return;
                }

                // Ack only after the enqueue succeeds so that a rejected
                // packet is retransmitted by the device.
                bool enqueued = _queue.TryEnqueue(
                    device.IMEI,
                    new TramigoIngressMessage(args.Data, args.Client.RemoteEndPoint, args.DataString));

                if (!enqueued)
                {
                    _logger.Error("Tramigo ingress: enqueue rejected for imei={0} seq={1} - not acking so the device retransmits.", device.IMEI, header.SequenceNumber);
                    return;
                }

                // Order matters: ack and cache follow the enqueue, and outbound messages go out
                // only after the device has its ack.
                ack(args);
                cacheSequenceNumber(device, header);

                sendPendingOutboundSms(device, header, args);
            }
            catch (Exception e)
            {
                // An exception thrown before ack means no ack is sent, so the device will resend
                // that packet.
                _logger.Error("Failed process data: {0}", e.ToString());
            }
        }

        private void processBinaryData(object sender, TMClientReceivedData args)
        {
            var tramigoProcessedData = TramigoYModemProcessor.ProcessData(args);

            if (tramigoProcessedData.Get<bool>("IsFwAck"))
            {
                int currentPacket = tramigoProcessedData.Get<int>("CurrentPacket");
                byte[] dataToSend;

                // Packet numbers up to PacketSize are sent from the file; a higher number gets the
                // EOT packet and returns the client to text mode. For example, with PacketSize 10,
                // request 10 sends a packet and request 11 sends EOT.
                if (currentPacket <= _fwFile.PacketSize)
                {
                    dataToSend = _fwFile.GetPacket(currentPacket);
                }
                else
                {
                    dataToSend = _fwFile.EOT_PACKET;
                    ((TramigoClient)args.Client).IsBinaryMode = false;
                }

                _logger.Info("Send: " + Helper.BytesToHex(dataToSend));
                args.Client.Send(dataToSend);
                broadcastFwOtaProgress(sender, args, currentPacket, _fwFile.PacketSize);
            }
            else if (tramigoProcessedData.Get<bool>("IsFwNak"))
            {
                int currentPacket = tramigoProcessedData.Get<int>("CurrentPacket");
                args.Client.Send(_fwFile.GetPacket(currentPacket));
                broadcastFwOtaProgress(sender, args, currentPacket, _fwFile.PacketSize);
            }
            else if (tramigoProcessedData.Get<bool>("IsFwUck"))
            {
                int currentPacket = tramigoProcessedData.Get<int>("CurrentPacket");
                args.Client.Send(_fwFile.GetPacket(currentPacket));
                broadcastFwOtaProgress(sender, args, currentPacket, _fwFile.PacketSize);
            }
        }

        private void broadcastFwOtaProgress(object sender, TMClientReceivedData args, int currentPacket, int totalPackets)
        {
            var client = args.Client as TramigoClient;
            // Binary frames are not header-parsed here, so the device is resolved from the
            // SenderID of the client's LastTramigoProcessedData.
            string id = client.LastTramigoProcessedData.SenderID.getFormattedImei(EDeviceType.TRAMIGO);

            // This looks the device up by the formatted SenderID from the last processed header.
            var device = _deviceRepository.getOrAddDevice(id, EDeviceType.TRAMIGO);

            publishConnected(args.Client, device);

            // Reports currentPacket against PacketSize as the total.
            _mq.PublishEventProgress(device.ID, currentPacket, totalPackets, "FW OTA", "FW OTA", null);
        }

        private void sendPendingOutboundSms(Device device, TramigoProcessedData header, TMClientReceivedData conn)
        {
            // Devices with an empty IMEI or one shorter than 8 characters get no outbound
            // delivery.
            if (string.IsNullOrEmpty(device.IMEI) || device.IMEI.Length < 8)
            {
                return;
            }

            OutboundMessageCommand smsCommand;

            // Console devices get a command that also carries the parsed header; all other types
            // get the base command.
            if (device.DeviceType == (int)EDeviceType.TRAMIGO_CONSOLE)
            {
                smsCommand = new TramigoConsoleOutboundMessageCommand(device, conn, header);
            }
            else
            {
                smsCommand = new OutboundMessageCommand(device, conn);
            }

            _outboundMessageService.process(smsCommand);
        }

        private void ack(TramigoReceivedData received)
        {
            byte[] ack = received.GetAck();
            // GetAck may return null, in which case nothing is sent to the client.
            if (ack != null)
            {
                received.Client.Send(ack);
            }
        }
    }
}
