namespace QuariVan
{
    using NLog;
    using System;
    using System.Threading.Tasks;
    using QuariVan.EF;

    /// <summary>
    /// Delivers the Nemo startup aids: wall-clock time ("TIME", and "ATIM") and
    /// an initial position ("ACOO").
    /// </summary>
    /// <remarks>
    /// <para>
    /// ACOO is sent only when a cached last known position is available; no
    /// third-party lookup is made. A missing or stale position is simply skipped.
    /// </para>
    /// <para>
    /// Every delivery is recorded as an <see cref="EF.OutboundSMS"/> row.
    /// </para>
    /// </remarks>
    public class NemoAidService : INemoAidService
    {
        /// <summary>
        /// The sender recorded for the aid messages.
        /// </summary>
        private const string NEMO_MODEM_IMEI = "#NemoConnector#";

        /// <summary>
        /// The status codes written to OutboundSMS.Status. 0 leaves the row pending, and 4 is the
        /// same value the outbound message services use for sent.
        /// </summary>
        private const int STATUS_PENDING = 0;
        private const int STATUS_SENT = 4;

        /// <summary>Priority given to the aid messages.</summary>
        private const int PRIORITY_HIGH = 9;

        private readonly IOutboundMessageRepository _outboundMessageRepository;
        private readonly INemoGeolocationProvider _geolocationProvider;
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Initializes a new instance of the <see cref="NemoAidService"/> class.
        /// </summary>
        /// <param name="outboundMessageRepository">Repository used to record each delivery.</param>
        /// <param name="geolocationProvider">Provider used to resolve the ACOO position.</param>
        public NemoAidService(IOutboundMessageRepository outboundMessageRepository, INemoGeolocationProvider geolocationProvider)
        {
            _outboundMessageRepository = outboundMessageRepository;
            _geolocationProvider = geolocationProvider;
        }

        /// <inheritdoc/>
        public async Task ProvideStartupAidAsync(EF.Device device, FCTTMReceivedData received)
        {
            // Without an IMEI there is no destination to record, so nothing is sent or stored.
            if (device == null || string.IsNullOrEmpty(device.IMEI))
            {
                return;
            }

            // Any failure, including one from the geolocation provider, is logged and not
            // rethrown. Aids recorded before the failure stay recorded, and the later ones are
            // skipped.
            try
            {
                // TIME first.
                Deliver(device, received, NemoOutboundMessageCommand.TIME_COMMAND);

                // Then ATIM.
                Deliver(device, received, NemoOutboundMessageCommand.ATIM_COMMAND);

                // ACOO last, and only when a position could be resolved.
                NemoCoordinate coordinate = await _geolocationProvider.ResolveAsync(device);
                // Null covers a disabled aid and a missing, stale or out-of-range position. Only
                // ACOO is dropped; TIME and ATIM have already gone out.
                if (coordinate != null)
                {
                    Deliver(device, received, BuildAcoo(coordinate));
                }

                _logger.Info($"Provided startup aid for Nemo {device.IMEI}");
            }
            catch (Exception e)
            {
                _logger.Error($"Failed providing Nemo startup aid for {device.IMEI}: {e.Message}");
            }
        }

        /// <summary>
        /// Records the command as an outbound message and, when the connection is
        /// available, hands it to the Nemo's own handler. Recording happens however
        /// the send goes.
        /// </summary>
        private void Deliver(EF.Device device, FCTTMReceivedData received, string messageText)
        {
            OutboundSMS sms = new OutboundSMS();
            sms.DateCreated = DateTime.Now;
            sms.RetryNo = 0;
            sms.MessageText = messageText;
            // The title is taken before send stamps the time, so it stays "TIME" or "ATIM" even
            // though the stored text gains the date fields.
            sms.Title = CommandName(messageText);
            sms.Sender = NEMO_MODEM_IMEI;
            sms.Destination = device.IMEI;
            sms.Priority = PRIORITY_HIGH;

            bool sent = false;
            // With no connection, the row is only stored as pending.
            if (received != null)
            {
                try
                {
                    // This send writes the time-stamped TIME or ATIM text back into sms, so the
                    // recorded row holds what actually went out.
                    sent = new NemoOutboundMessageCommand(device, received).send(sms);
                }
                catch (Exception e)
                {
                    sent = false;
                    _logger.Error($"Immediate aid send failed for {device.IMEI} ({messageText}): {e.Message}");
                }
            }

            // A failed immediate send stays PENDING.
            if (sent)
            {
                sms.Status = STATUS_SENT;
                // DateSent is UTC, while DateCreated above is local time.
                sms.DateSent = DateTime.UtcNow;
            }
            else
            {
                sms.Status = STATUS_PENDING;
                sms.DateSent = null;
            }

            // The row is added whatever the send outcome. If add throws, the caller's catch skips
            // the remaining aids.
            _outboundMessageRepository.add(sms);
        }

        /// <summary>
        /// The leading command of an outbound message (the text before the first comma).
        /// </summary>
        private static string CommandName(string messageText)
        {
            if (string.IsNullOrWhiteSpace(messageText))
            {
                return null;
            }

            // Blank text gives null. Text without a comma is returned whole, so "TIME" gives
            // "TIME" and " ACOO,1,2,0" gives "ACOO".
            string trimmed = messageText.Trim();
            int separator = trimmed.IndexOf(',');
            return separator >= 0 ? trimmed.Substring(0, separator) : trimmed;
        }

        /// <summary>
        /// Builds the ACOO command.
        /// Example: "ACOO,2430993,5402419,0".
        /// </summary>
        public static string BuildAcoo(NemoCoordinate coordinate)
        {
            // All three values are integers, so the text carries no decimal separator. For
            // example, 24.30993° becomes 2430993.
            return $"ACOO,{coordinate.NativeLatitude},{coordinate.NativeLongitude},{coordinate.EllipsoidalElevationMeters}";
        }
    }
}
