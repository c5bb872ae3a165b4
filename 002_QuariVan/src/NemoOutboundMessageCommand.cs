namespace QuariVan
{
    using System;
    using QuariVan.EF;

    /// <summary>
    /// Sends outbound commands to a Nemo. <c>ATIM</c> and <c>TIME</c> commands are
    /// rewritten just before they are sent to carry the current UTC time as
    /// year, month, day, hour, minute, second (and, for <c>ATIM</c>, a trailing 0).
    /// </summary>
    public class NemoOutboundMessageCommand : FCTTMOutboundMessageCommand
    {
        /// <summary>The ATIM command.</summary>
        public const string ATIM_COMMAND = "ATIM";

        /// <summary>The TIME command.</summary>
        public const string TIME_COMMAND = "TIME";

        /// <summary>Initializes a new instance of the <see cref="NemoOutboundMessageCommand"/> class.</summary>
        public NemoOutboundMessageCommand(Device device, FCTTMReceivedData conn)
            : base(device, conn)
        {
        }

        /// <summary>Sends the message, carrying the stamped time for TIME and ATIM commands.</summary>
        public override bool send(OutboundSMS sms)
        {
            // A null sms gives null text, which matches neither command and is passed on
            // unchanged.
            string messageText = sms?.MessageText;
            if (IsAtimCommand(messageText))
            {
                // Fields stored with the ATIM are discarded. The time is taken at send time, not
                // at creation.
                messageText = BuildAtimWithUtcNow();
            }
            else if (IsTimeCommand(messageText))
            {
                messageText = BuildTimeWithUtcNow();
            }

            if (sms != null)
            {
                // The stamped text is written back so callers that record or publish sms see what
                // was sent.
                sms.MessageText = messageText;
            }

            // This goes to the inherited send(string) overload, not back into this override.
            return send(messageText);
        }

        /// <summary>Whether the text is an ATIM command, whatever fields it carries.</summary>
        public static bool IsAtimCommand(string text)
        {
            return IsCommand(text, ATIM_COMMAND);
        }

        /// <summary>Whether the text is a TIME command, whatever fields it carries.</summary>
        public static bool IsTimeCommand(string text)
        {
            return IsCommand(text, TIME_COMMAND);
        }

        private static bool IsCommand(string text, string command)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();
            // Matching is case-insensitive and ignores surrounding whitespace. "time" and "TIME,1"
            // match; "TIMEX" does not.
            return trimmed.Equals(command, StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith(command + ",", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds "ATIM,Y,M,D,h,m,s,0" carrying the current UTC time.
        /// Example: "ATIM,2026,8,20,14,30,5,0".
        /// </summary>
        public static string BuildAtimWithUtcNow()
        {
            DateTime now = DateTime.UtcNow;
            // Fields are not zero-padded, so 14:30:05 appears as 14,30,5.
            return $"{ATIM_COMMAND},{now.Year},{now.Month},{now.Day},{now.Hour},{now.Minute},{now.Second},0";
        }

        /// <summary>
        /// Builds "TIME,Y,M,D,h,m,s" carrying the current UTC time.
        /// Example: "TIME,2026,8,20,14,30,5".
        /// </summary>
        public static string BuildTimeWithUtcNow()
        {
            DateTime now = DateTime.UtcNow;
            return $"{TIME_COMMAND},{now.Year},{now.Month},{now.Day},{now.Hour},{now.Minute},{now.Second}";
        }
    }
}
