/*
 * Rewrites outbound text that names the ATIM or TIME command, whether bare or followed by
 * comma-separated arguments, into that command stamped with the current UTC date and time. The
 * rewritten text is stored back on the message and then sent.
 */
using System;
using QuariVan.EF;

namespace QuariVan
{
    /// <summary>
    /// Outbound command for Nemo devices. <c>"ATIM"</c> and <c>"TIME"</c> commands are
    /// rewritten with the current UTC date and time before they are sent.
    /// </summary>
    public class NemoOutboundMessageCommand : FCTTMOutboundMessageCommand
    {
        public const string ATIM_COMMAND = "ATIM";
        public const string TIME_COMMAND = "TIME";

        public NemoOutboundMessageCommand(Device device, FCTTMReceivedData conn)
            : base(device, conn)
        {
        }

        /// <summary>
        /// A null sms gives null text, which matches neither command and is passed on unchanged;
        /// any arguments already present on a matched command are discarded.
        /// </summary>
        public override bool send(OutboundSMS sms)
        {
            string? messageText = sms?.MessageText;
            if (IsAtimCommand(messageText))
            {
                messageText = BuildAtimWithUtcNow();
            }
            else if (IsTimeCommand(messageText))
            {
                messageText = BuildTimeWithUtcNow();
            }

            if (sms != null)
            {
                sms.MessageText = messageText;
            }

            return send(messageText);
        }

        public static bool IsAtimCommand(string? text)
        {
            return IsCommand(text, ATIM_COMMAND);
        }

        public static bool IsTimeCommand(string? text)
        {
            return IsCommand(text, TIME_COMMAND);
        }

        public static string BuildAtimWithUtcNow()
        {
            var now = DateTime.UtcNow;
            // Fields are not zero-padded, so 9:05:07 becomes ",9,5,7"; ATIM adds one more trailing
            // field, 0, which TIME lacks.
            return $"{ATIM_COMMAND},{now.Year},{now.Month},{now.Day},{now.Hour},{now.Minute},{now.Second},0";
        }

        public static string BuildTimeWithUtcNow()
        {
            var now = DateTime.UtcNow;
            return $"{TIME_COMMAND},{now.Year},{now.Month},{now.Day},{now.Hour},{now.Minute},{now.Second}";
        }

        /// <summary>
        /// Matching trims whitespace and ignores case: " atim,1 " matches, but "ATIMX" does not
        /// because a comma must follow the name.
        /// </summary>
        private static bool IsCommand(string? text, string command)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();
            return trimmed.Equals(command, StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith(command + ",", StringComparison.OrdinalIgnoreCase);
        }
    }
}
