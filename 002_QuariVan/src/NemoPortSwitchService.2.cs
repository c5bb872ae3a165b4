using System;
using NLog;
using QuariVan.EF;

namespace QuariVan
{
    /// <summary>
    /// Moves a Nemo device that connects over the FCTTM listener onto its dedicated Nemo listening port.
    ///
    /// If the connecting device's cached device type is Nemo, the firmware PORT command is issued:
    ///
    ///    PORT,{nemoPort}>SAVE
    ///
    /// where the port is read from the ListenPortNemo configuration value.
    ///
    /// The most recent attempt is cached per device; a device still connecting over the FCTTM port
    /// RETRY_AFTER_HOURS after the last attempt gets the command again.
    ///
    /// Every command is recorded to the outbound message table, with status Sent when it was delivered
    /// over the live connection, otherwise with status Pending.
    ///
    /// Gated by the NemoPortSwitchEnabled configuration switch: off = strict no-op, no outbound
    /// record and no delivery attempt.
    /// </summary>
    public class NemoPortSwitchService : INemoPortSwitchService
    {
        /// <summary>
        /// Key example: IMEI 123 gives "nemo_port_switch:123".
        /// </summary>
        private const string CACHE_KEY_PREFIX = "nemo_port_switch:";
        /// <summary>
        /// Example: a port of 5000 gives "PORT,5000&gt;SAVE".
        /// </summary>
        private const string PORT_SWITCH_COMMAND_FORMAT = "PORT,{0}>SAVE";

        private const int STATUS_PENDING = 0;
        private const int STATUS_SENT = 4;
        // Sending on the FCTTM port uses the FCTTM gateway modem as the message sender.
        private const string FCTTM_MODEM_IMEI = "#FCTTMConnector#";
        /// <summary>
        /// Retry window in hours, checked against the cache timestamp in local time.
        /// </summary>
        private const int RETRY_AFTER_HOURS = 24;

        private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
        private readonly EFCache.ICache _cache;
        private readonly IOutboundMessageRepository _outboundMessageRepository;
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        public NemoPortSwitchService(Microsoft.Extensions.Configuration.IConfiguration config, EFCache.ICache cache, IOutboundMessageRepository outboundMessageRepository)
        {
            _config = config;
            _cache = cache;
            _outboundMessageRepository = outboundMessageRepository;
        }

        public void CheckAndSwitch(Device device, FCTTMReceivedData received)
        {
            try
            {
                if (!ShouldSwitch(device))
                {
                    return;
                }

                int nemoPort = GetNemoPort();

                // Also catches a missing or unparsable ListenPortNemo, since GetNemoPort returns 0
                // for both.
                if (nemoPort <= 0)
                {
                    _logger.Error($"Nemo port switch skipped for {device.IMEI}: ListenPortNemo is not configured");
                    return;
                }

                string messageText = string.Format(PORT_SWITCH_COMMAND_FORMAT, nemoPort);

                Deliver(device, received, messageText);
                // Marked even if the live send failed, so a Pending row is not duplicated on every
                // reconnect within the window.
                MarkAttempted(device);

                _logger.Info($"Nemo port switch issued for {device.IMEI}: {messageText}");
            }
            catch (Exception ex)
            {
                // Null-conditional because device may be null when the exception is thrown.
                _logger.Error($"Nemo port switch failed for {device?.IMEI}: {ex.Message}");
            }
        }

        /// <summary>
        /// The command is sent when the switch is enabled, the device is a Nemo, and it was not
        /// attempted within the last RETRY_AFTER_HOURS.
        /// </summary>
        private bool ShouldSwitch(Device device)
        {
            bool enabled;

            // Checked before the device, so a disabled switch is a strict no-op with no logging.
            if (!bool.TryParse(_config["NemoPortSwitchEnabled"], out enabled) || !enabled)
            {
                return false;
            }

            if (device == null || string.IsNullOrEmpty(device.IMEI))
            {
                return false;
            }

            // The cached device type already tells us this is a Nemo without a database query.
            bool isNemo = device.DeviceType.HasValue && device.DeviceType.Value == Convert.ToInt32(TMShared.EDeviceType.eNemo);

            if (!isNemo)
            {
                return false;
            }

            // Time-gating is the last check, so the cache is only read for enabled Nemo devices.
            return !WasAttemptedRecently(device);
        }

        private bool WasAttemptedRecently(Device device)
        {
            string key = CACHE_KEY_PREFIX + device.IMEI;

            if (!_cache.HasKey(key))
            {
                return false;
            }

            DateTime? attemptedAt = _cache.GetKeyTimestamp(key);

            // A null timestamp compares false here, which counts as not recent and permits a
            // retry.
            if (attemptedAt > DateTime.Now.AddHours(-1 * RETRY_AFTER_HOURS))
            {
                return true;
            }

            _logger.Info($"Nemo {device.IMEI} still on the FCTTM port {RETRY_AFTER_HOURS}h after the last port switch; retrying");
            return false;
        }

        private void MarkAttempted(Device device)
        {
            // Timestamped entry; WasAttemptedRecently reads its time rather than the stored IMEI
            // value.
            _cache.CacheTimestamped(CACHE_KEY_PREFIX + device.IMEI, device.IMEI);
        }

        private int GetNemoPort()
        {
            int port;
            // 0 signals "not configured" to the caller.
            return int.TryParse(_config["ListenPortNemo"], out port) ? port : 0;
        }

        /// <summary>
        /// Attempts an immediate send on the device's current FCTTM connection (via
        /// FCTTMOutboundMessageCommand) and always records the command: with delivery status Sent
        /// when the live send succeeded, otherwise Pending.
        /// </summary>
        private void Deliver(Device device, FCTTMReceivedData received, string messageText)
        {
            // No Priority or Title is set here, unlike the aid rows.
            OutboundSMS sms = new OutboundSMS
            {
                DateCreated = DateTime.Now,
                RetryNo = 0,
                MessageText = messageText,
                Sender = FCTTM_MODEM_IMEI,
                Destination = device.IMEI
            };

            bool deliveredLive = false;

            if (received != null)
            {
                try
                {
                    FCTTMOutboundMessageCommand command = new FCTTMOutboundMessageCommand(device, received);
                    // Sends the raw text, not the OutboundSMS, through the FCTTM command.
                    deliveredLive = command.send(messageText);
                }
                catch (Exception ex)
                {
                    deliveredLive = false;
                    _logger.Error($"Immediate port switch send failed for {device.IMEI} ({messageText}): {ex.Message}");
                }
            }

            if (deliveredLive)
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
