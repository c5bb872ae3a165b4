namespace QuariVan
{
    using Microsoft.Extensions.Configuration;
    using NLog;
    using System;
    using QuariVan.EF;
    using QuariVan.EFCache;

    /// <summary>
    /// Switches a Nemo over to the dedicated Nemo port when it authenticates on
    /// the shared FCTTM port.
    /// </summary>
    /// <remarks>
    /// The command is sent directly over the FCTTM connection and recorded as an
    /// outbound message either way.
    /// </remarks>
    public class NemoPortSwitchService : INemoPortSwitchService
    {
        /// <summary>
        /// There is one key per IMEI, e.g. "nemo_port_switch:&lt;IMEI&gt;". Its timestamp marks
        /// when the switch was last issued.
        /// </summary>
        private const string CACHE_KEY_PREFIX = "nemo_port_switch:";
        /// <summary>
        /// With ListenPortNemo set to 5027, this produces "PORT,5027&gt;SAVE".
        /// </summary>
        private const string PORT_SWITCH_COMMAND_FORMAT = "PORT,{0}>SAVE";

        private const int STATUS_PENDING = 0;
        private const int STATUS_SENT = 4;

        private const string FCTTM_MODEM_IMEI = "#FCTTMConnector#";

        /// <summary>The device type of a unit still on the FCTTM port.</summary>
        private const int FCTTM_DEVICE_TYPE = 24;

        /// <summary>
        /// How long after a switch was issued it is issued again when the unit is
        /// still on the FCTTM port.
        /// </summary>
        private const int RETRY_AFTER_HOURS = 24;

        private readonly IConfiguration _config;
        private readonly ICache _cache;
        private readonly IOutboundMessageRepository _outboundMessageRepository;
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>Initializes a new instance of the <see cref="NemoPortSwitchService"/> class.</summary>
        public NemoPortSwitchService(IConfiguration config, ICache cache, IOutboundMessageRepository outboundMessageRepository)
        {
            _config = config;
            _cache = cache;
            _outboundMessageRepository = outboundMessageRepository;
        }

        /// <inheritdoc/>
        public void CheckAndSwitch(Device device, FCTTMReceivedData received)
        {
            // All failures are logged and not rethrown. The device may be null here, hence the ?.
            // in the log.
            try
            {
                if (!ShouldSwitch(device))
                {
                    return;
                }

                int nemoPort = GetNemoPort();
                // A missing, unparsable or non-positive port returns before MarkAttempted, so
                // every later authentication checks again.
                if (nemoPort <= 0)
                {
                    _logger.Error($"Nemo port switch skipped for {device.IMEI}: ListenPortNemo is not configured");
                    return;
                }

                string messageText = string.Format(PORT_SWITCH_COMMAND_FORMAT, nemoPort);

                // The switch is marked even when the immediate send failed. The pending row stays
                // and the 24-hour window still applies.
                Deliver(device, received, messageText);

                // If Deliver throws (e.g. from the repository add), this is not reached and the
                // next authentication re-issues the command.
                MarkAttempted(device);

                _logger.Info($"Nemo port switch issued for {device.IMEI}: {messageText}");
            }
            catch (Exception e)
            {
                _logger.Error($"Nemo port switch failed for {device?.IMEI}: {e.Message}");
            }
        }

        private bool ShouldSwitch(Device device)
        {
            bool enabled;
            // The switch is off unless the setting parses as true.
            if (!bool.TryParse(_config["NemoPortSwitchEnabled"], out enabled) || !enabled)
            {
                return false;
            }

            if (device == null || string.IsNullOrEmpty(device.IMEI))
            {
                return false;
            }

            // FCTTM device type: still on the shared pool port.
            if (!(device.DeviceType.HasValue && device.DeviceType.Value == FCTTM_DEVICE_TYPE))
            {
                return false;
            }

            return !WasAttemptedRecently(device);
        }

        /// <summary>
        /// Whether a switch was already issued within the last
        /// <see cref="RETRY_AFTER_HOURS"/> hours.
        /// </summary>
        private bool WasAttemptedRecently(Device device)
        {
            string key = CACHE_KEY_PREFIX + device.IMEI;

            if (!_cache.HasKey(key))
            {
                return false;
            }

            // Within 24 hours of the last stamp nothing is re-issued. After that, a unit still of
            // the FCTTM type gets the command again and the key is re-stamped.
            if (_cache.GetKeyTimestamp(key) > DateTime.Now.AddHours(-1 * RETRY_AFTER_HOURS))
            {
                return true;
            }

            _logger.Info($"Nemo {device.IMEI} still on the FCTTM port {RETRY_AFTER_HOURS}h after the last port switch; retrying");
            return false;
        }

        /// <summary>Stamps the device as switched, so later authentications do not re-issue it.</summary>
        private void MarkAttempted(Device device)
        {
            // Re-stamping on every issue restarts the 24-hour window.
            _cache.CacheTimestamped(CACHE_KEY_PREFIX + device.IMEI, device.IMEI);
        }

        private int GetNemoPort()
        {
            int port;
            // A missing or unparsable value gives 0. Negative values pass through, and the caller
            // rejects them.
            if (!int.TryParse(_config["ListenPortNemo"], out port))
            {
                return 0;
            }

            return port;
        }

        /// <summary>
        /// Records the command as an outbound message and, when the FCTTM
        /// connection is available, sends it there directly. Recording happens
        /// either way.
        /// </summary>
        private void Deliver(Device device, FCTTMReceivedData received, string messageText)
        {
            OutboundSMS sms = new OutboundSMS();
            sms.DateCreated = DateTime.Now;
            sms.RetryNo = 0;
            sms.MessageText = messageText;
            // Unlike the aid rows, no Title or Priority is set.
            sms.Sender = FCTTM_MODEM_IMEI;
            sms.Destination = device.IMEI;

            bool sent = false;
            if (received != null)
            {
                try
                {
                    FCTTMOutboundMessageCommand command = new FCTTMOutboundMessageCommand(device, received);
                    // The raw text goes through send(string), so no TIME or ATIM rewriting
                    // applies.
                    sent = command.send(messageText);
                }
                catch (Exception e)
                {
                    sent = false;
                    _logger.Error($"Immediate port switch send failed for {device.IMEI} ({messageText}): {e.Message}");
                }
            }

            // A failed immediate send stays PENDING.
            if (sent)
            {
                sms.Status = STATUS_SENT;
                sms.DateSent = DateTime.UtcNow;
            }
            else
            {
                sms.Status = STATUS_PENDING;
                sms.DateSent = null;
            }

            _outboundMessageRepository.add(sms);
        }
    }
}
