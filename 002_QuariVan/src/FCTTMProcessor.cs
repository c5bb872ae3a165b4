/*
 * Splits a packet body into back-to-back messages and either parses all of them or probes them for
 * one event. The top 4 bits of each message's first byte give its type, which fixes its length:
 * either a fixed size or a size read from its header. Process walks the body, copies each message
 * and sends it to a per-type parser, collecting one FCTProcessedData per message. IsPoweredOnEvent
 * and IsFwOtaEvent walk the same way through anyMessage but stop at the first match. Walking stops
 * at the body's end, at a type with no known length, or when a message would run past the body.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Dynamic;

using NLog;


namespace QuariVan
{
    public partial class FCTTMProcessor : TMProcessor
    {
        /// <summary>
        /// Used by Process to log parse errors and by anyMessage to log failed probes.
        /// </summary>
        private NLog.ILogger _logger;
        public FCTTMProcessor(NLog.ILogger logger) {
            _logger = logger;
        }
        public override ProcessedData Process(TMClientReceivedData data)
        {
            // The outer result; the parsed messages go into its ContentObject, not into dest
            // itself.
            FCTProcessedData dest = new FCTProcessedData();
            FCTTMReceivedData rd = new FCTTMReceivedData(data);
            byte[] body = rd.Body;
            int pos = 0;
            var messages = new List<FCTProcessedData>();
            while(hasNextMessage(body, pos))
            {
                var newMessage = new FCTProcessedData();
                // Read before the copy because the same type picks the parser below.
                byte type = getType(body, pos);
                byte[] message = null;
                try {
                    // Only the split is guarded; the per-type parsers below run outside this try,
                    // so their exceptions reach the caller.
                    message = getNextMessage(body, pos);
                }
                catch(Exception ex) {
                    _logger.Error($"Error Parsing Data: {ex.Message}");
                }
                // Null comes from a caught exception or from a type with no length in
                // getNextMessage (0 or 12 to 15). Either way parsing stops and the messages parsed
                // so far are kept.
                if (message == null) break;
                // Each copy starts at the type byte, so adding its length lands on the next
                // message's first byte.
                pos += message.Length;
                switch(type)
                {
                case 2:
                    processLocationMessage(message, newMessage);
                    break;
                case 4:
                    processIoMessage(message, newMessage);
                    break;
                case 3:
                    processStatusMessage(message, newMessage);
                    break;
                case 5:
                    processGsensorMessage(message, newMessage);
                    break;
                case 6:
                    processLogMessage(message, newMessage);
                    break;
                case 7:
                    processExtendedMessage(message, newMessage);
                    break;
                case 1:
                    processConsoleMessage(message, newMessage);
                    break;
                case 8:
                    processHarshDriveMessage(message, newMessage);
                    break;
                case 9:
                    processOwMessage(message, newMessage);
                    break;
                case 10:
                    processAnalogInputMessage(message, newMessage);
                    break;
                case 11:
                    processAccessoryMessage(message, newMessage);
                    break;
                }
                // Reached only for types 1 to 11, since getNextMessage returns null for any other
                // type, so each entry has been through a parser.
                messages.Add(newMessage);
            }
            // Callers read Messages and Count from this expando; an empty body gives an empty
            // array and a Count of 0.
            dynamic healthObj = new ExpandoObject();
            healthObj.Messages = messages.ToArray();
            healthObj.Count = messages.Count;
            dest.ContentObject = healthObj;
            return dest;
        }

        public bool IsPoweredOnEvent(TMClientReceivedData data)
        {
            // A type 4 message counts when isInput1On finds its first input bit set.
            return anyMessage(data, "Powered-on", (type, message) => type == 4 && isInput1On(message));
        }

        /// <summary>
        /// True when the packet holds an extended message that the extended parser reads as a
        /// firmware OTA request to begin downloading (a 5-byte payload starting with 0, message
        /// type 0). Never throws, like IsPoweredOnEvent.
        /// </summary>
        public bool IsFwOtaEvent(TMClientReceivedData data)
        {
            return anyMessage(data, "FW-OTA", (type, message) =>
            {
                if (type != 7) return false;
                // A scratch object, filled only so the extended parser's output can be tested and
                // then dropped.
                FCTProcessedData extended = new FCTProcessedData();
                processExtendedMessage(message, extended);
                // Checks only that IsFwOta exists, not its value.
                return extended.HasProperty<bool>("IsFwOta") && extended.Get<byte>("MsgType") == 0;
            });
        }

        /// <summary>
        /// Walks messages the same way Process does, but any exception from splitting or from match
        /// is logged as a warning and yields false, so the probes never throw.
        /// </summary>
        private bool anyMessage(TMClientReceivedData data, string probeName, Func<byte, byte[], bool> match)
        {
            try
            {
                byte[] body = new FCTTMReceivedData(data).Body;
                int pos = 0;
                while (hasNextMessage(body, pos))
                {
                    byte type = getType(body, pos);
                    byte[] message = getNextMessage(body, pos);
                    if (message == null)
                        break;
                    pos += message.Length;
                    if (match(type, message))
                        return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Warn($"{probeName} probe failed, ignoring: {ex.Message}");
            }
            return false;
        }

        private static bool isInput1On(byte[] ioMessage)
        {
            // The three words read below span bytes 1 through 12, so shorter messages cannot
            // match.
            if (ioMessage.Length < 13) return false;
            // Bits 2 to 5 of the word at byte 1, read in the byte order BitConverter uses.
            byte ioType = (byte)((BitConverter.ToUInt32(ioMessage, 1) >> 2) & 0x0F);
            if (ioType != 1) return false;
            uint input2 = BitConverter.ToUInt32(ioMessage, 5);
            uint input4 = BitConverter.ToUInt32(ioMessage, 9);

            short sInput = 0;
            // The low nibble of input2 fills bits 4 to 7 and the low nibble of input4 fills bits 0
            // to 3. For example, if input4 ends in 0x5, bit 0 is set and the result is true. Only
            // bit 0, which comes from input4, decides the result.
            sInput |= (short)((input2 & 0x0F) << 4);
            sInput |= (short)(input4 & 0x0F);

            return ((sInput & 0x1) > 0);
        }

        private byte getType(byte[] body, int offset)
        {
            // For a first byte of 0x21 this gives type 2; the low nibble carries flags such as
            // ignition.
            return (byte)((body[offset] >> 4) & 0xFF);
        }

        private bool hasNextMessage(byte[] body, int offset)
        {
            // Only checks that the offset is inside the body; whether a whole message fits is
            // checked in copyMessage.
            if (body.Length > offset)
            {
                return true;
            }
            else {
                return false;
            }
        }

        private byte[] getNextMessage(byte[] body, int offset)
        {
            byte type = getType(body, offset);
            byte[] message = null;
            switch(type)
            {
                case 2:
                    message = copyMessage(body, offset, 13);
                    break;
                case 4:
                    message = copyMessage(body, offset, 13);
                    break;
                case 3:
                    message = copyMessage(body, offset, 14);
                    break;
                case 5:
                    message = copyMessage(body, offset, 13);
                    break;
                case 6:
                    message = copyMessage(body, offset, 17);
                    break;
                case 7:
                {
                    // The byte after the type byte counts the bytes that follow it, so 2 is added
                    // for those two header bytes. A value of 10 gives a 12-byte message.
                    int length = readHeaderByte(body, offset, 1) + 2;
                    message = copyMessage(body, offset, length);
                    break;
                }
                case 1:
                {
                    int length = readHeaderByte(body, offset, 1) + 2;
                    message = copyMessage(body, offset, length);
                    break;
                }
                case 8:
                    message = copyMessage(body, offset, 13);
                    break;
                case 9:
                {
                    int length = readHeaderByte(body, offset, 1) + 2;
                    message = copyMessage(body, offset, length);
                    break;
                }
                case 10:
                    message = copyMessage(body, offset, 13);
                    break;
                case 11:
                {
                    // The low 6 bits of byte 9 are added to a 15-byte base. A value of 4 gives 19
                    // bytes.
                    byte ioType = (byte)(readHeaderByte(body, offset, 9) & 0x3F);
                    int messageLength = 15 + ioType;
                    message = copyMessage(body, offset, messageLength);
                    break;
                }
            }
            return message;
        }

        private static byte readHeaderByte(byte[] body, int offset, int index)
        {
            // Rejects header bytes past the body's end. For a 10-byte body at offset 8, index 1
            // reads body[9], while index 2 throws.
            if (offset < 0 || index >= body.Length - offset)
                throw new ArgumentOutOfRangeException(nameof(offset), "Message header exceeds packet body");
            return body[offset + index];
        }

        private static byte[] copyMessage(byte[] body, int offset, int length)
        {
            // For a 30-byte body at offset 20, a 13-byte message throws because only 10 bytes
            // remain. Process logs this and stops.
            if (length <= 0 || offset < 0 || length > body.Length - offset)
                throw new ArgumentOutOfRangeException(nameof(length), "Message exceeds packet body");
            byte[] message = new byte[length];
            System.Buffer.BlockCopy(body, offset, message, 0, length);
            return message;
        }

        private void processLocationMessage(byte[] message, FCTProcessedData dest)
        {
            dynamic b = new ExpandoObject();
            byte loc_type = getType(message, 0);
            b.Type = loc_type;
            // Bit 0 of the low nibble of the type byte is the ignition flag.
            bool ignition = (((byte)(message[0] & 0x0F) & 0x1) > 0);
            b.IsIgnitionOn = ignition;
            byte[] timestamp = new byte[4];
            System.Buffer.BlockCopy(message, 1, timestamp, 0, 4);
            parseTimestamp(timestamp, b);
            byte[] latBytes = new byte[4];
            System.Buffer.BlockCopy(message, 5, latBytes, 0, 4);
            parseLatitude(latBytes, b);
            // Speed is the low 7 bits of the same 4-byte word passed to parseLatitude.
            uint speed = BitConverter.ToUInt32(latBytes) & 0x7F;
            b.Speed = speed;
            byte[] headingBytes = new byte[4];
            System.Buffer.BlockCopy(message, 9, headingBytes, 0, 4);
            parseLongitude(headingBytes, b);
            uint heading = BitConverter.ToUInt32(headingBytes) & 0x3F;
            // The low 6 bits of the longitude word are shifted up 3 places and then ORed with
            // HeadingLsb, which must already be on b when this line runs. For example, bits 42
            // give 336, and with HeadingLsb 5 the heading is 341.
            heading <<= 3;
            heading |= b.HeadingLsb;
            b.Heading = heading;
            // Replaces the message entry's ContentObject with this expando.
            dest.ContentObject = b;
        }
    }
}
