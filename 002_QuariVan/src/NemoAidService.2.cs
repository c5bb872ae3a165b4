using System;
using System.Threading.Tasks;
using NLog;
using QuariVan.EF;

namespace QuariVan
{
    /// <summary>
    /// Provides best-effort converter "aids" to a Nemo device that has just connected.
    ///
    /// Commands sent:
    ///  - "TIME"            : top up the device real-time clock.
    ///  - "ATIM"            : time aid.
    ///  - "ACOO,lat,lon,alt": approximate latitude/longitude (signed degrees x 100000) and ellipsoidal
    ///                        elevation in meters. Only sent when a position could be resolved.
    ///
    /// Every aid is recorded to the outbound message table, with status Sent when it was delivered over
    /// the live connection via <see cref="NemoOutboundMessageCommand"/>, otherwise with status Pending.
    /// Failures never break the connect flow.
    /// </summary>
    public class NemoAidService : INemoAidService
    {
        /// <summary>
        /// Sender recorded on every aid row; the outbound tables match senders against this value
        /// as it stands.
        /// </summary>
        private const string NEMO_MODEM_IMEI = "#NemoConnector#";
        /// <summary>
        /// Pending rows are left for the outbound polling service to deliver later.
        /// </summary>
        private const int STATUS_PENDING = 0;
        private const int STATUS_SENT = 4;
        /// <summary>
        /// Aids go in at priority 9 so the polling pool, which orders by descending priority, picks
        /// them before older default-priority commands.
        /// </summary>
        private const int PRIORITY_HIGH = 9;

        private readonly IOutboundMessageRepository _outboundMessageRepository;
        private readonly INemoGeolocationProvider _geolocationProvider;
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        public NemoAidService(IOutboundMessageRepository outboundMessageRepository, INemoGeolocationProvider geolocationProvider)
        {
            _outboundMessageRepository = outboundMessageRepository;
            _geolocationProvider = geolocationProvider;
        }

        public async Task ProvideStartupAidAsync(Device device, FCTTMReceivedData received)
        {
            // Without an IMEI the aid rows would have no destination, so nothing is sent or
            // recorded.
            if (device == null || string.IsNullOrEmpty(device.IMEI))
            {
                return;
            }

            try
            {
                // Time first (cheap), then position.
                Deliver(device, received, "TIME");
                // Each Deliver call records its own row, so a failure in the position step still
                // leaves both time aids recorded.
                Deliver(device, received, "ATIM");

                // Resolves to null when the cached-position aid is disabled, missing, stale or out
                // of range; ACOO is then skipped.
                NemoCoordinate coordinate = await _geolocationProvider.ResolveAsync(device);

                if (coordinate != null)
                {
                    Deliver(device, received, BuildAcoo(coordinate));
                }

                _logger.Info($"Provided startup aid for Nemo {device.IMEI}");
            }
            catch (Exception ex)
            {
                // Never break the connect flow.
                _logger.Error($"Failed providing Nemo startup aid for {device.IMEI}: {ex.Message}");
            }
        }

        /// <summary>
        /// Attempts an immediate send over the live connection (when one is available) and always records
        /// the aid: with delivery status Sent when the live send succeeded, otherwise left Pending so the
        /// outbound polling service can deliver it.
        /// </summary>
        private void Deliver(Device device, FCTTMReceivedData received, string messageText)
        {
            // DateCreated is local time while DateSent below is UTC; the two fields are not
            // comparable without conversion.
            OutboundSMS sms = new OutboundSMS
            {
                DateCreated = DateTime.Now,
                RetryNo = 0,
                MessageText = messageText,
                Title = CommandName(messageText),
                Sender = NEMO_MODEM_IMEI,
                Destination = device.IMEI,
                Priority = PRIORITY_HIGH
            };

            bool deliveredLive = false;

            if (received != null)
            {
                try
                {
                    // A live send that returns false is recorded as Pending, the same as having no
                    // connection.
                    deliveredLive = new NemoOutboundMessageCommand(device, received).send(sms);
                }
                catch (Exception ex)
                {
                    deliveredLive = false;
                    _logger.Error($"Immediate aid send failed for {device.IMEI} ({messageText}): {ex.Message}");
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

            // Runs whether or not the live send worked, so every aid leaves exactly one outbound
            // row.
            _outboundMessageRepository.add(sms);
        }

        /// <summary>
        /// Returns the command name (e.g. "TIME", "ATIM", "ACOO"), i.e. the trimmed text up to the first comma.
        /// </summary>
        private static string CommandName(string messageText)
        {
            // Null, empty or blank text gives a null Title rather than throwing.
            if (string.IsNullOrWhiteSpace(messageText))
            {
                return null;
            }

            string trimmed = messageText.Trim();
            int comma = trimmed.IndexOf(',');

            // Example: "ACOO,5130000,-12000,0" gives "ACOO"; "TIME" has no comma and is returned
            // whole.
            return comma >= 0 ? trimmed.Substring(0, comma) : trimmed;
        }

        /// <summary>
        /// Builds the ACOO command: latitude and longitude in signed degrees x 100000 (whole numbers) and
        /// ellipsoidal elevation in meters.
        /// </summary>
        public static string BuildAcoo(NemoCoordinate coordinate)
        {
            // Example: 51.3, -0.12 and elevation 0 give "ACOO,5130000,-12000,0".
            return $"ACOO,{coordinate.NativeLatitude},{coordinate.NativeLongitude},{coordinate.EllipsoidalElevationMeters}";
        }
    }
}
