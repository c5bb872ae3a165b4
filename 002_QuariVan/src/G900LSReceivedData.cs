/*
 * Splits a raw byte buffer into frames that start with the 0x78 0x78 header and end with 0x0D
 * 0x0A, and wraps each frame in its own received-data object. It also builds acknowledgement
 * packets for login and status frames. NormalizeData passes the buffer to splitMultipleMessages.
 * That method alternates a header search with an end search, which first trusts the frame's length
 * byte and otherwise scans for the terminator. GetAck then chooses a reply by ProtocolNumber,
 * echoing the frame's sequence bytes and a CRC computed over the length, protocol and sequence
 * bytes.
 */
using System;
using System.Collections.Generic;

namespace QuariVan
{
    public class G900LSReceivedData : JimiReceivedData
    {
        public G900LSReceivedData(ITMClient client, byte[] data) : base(client, data) { }
        public G900LSReceivedData(TMClientReceivedData tmClientReceivedData) : base(tmClientReceivedData) { }

        /// <summary>
        /// Only protocol numbers 1 and 19 get a reply; for every other frame the result is null and
        /// no acknowledgement bytes are built.
        /// </summary>
        public override byte[] GetAck()
        {
            switch (ProtocolNumber)
            {
                case 1:
                    return getLoginPacketAck();
                case 19:
                    return getStatusInformationAck();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Reply layout: two 0x78 header bytes, then length 5, protocol 1 and the received sequence
        /// bytes, then the CRC of exactly that middle block, then 0x0D 0x0A. The CRC covers neither
        /// the header nor the terminator.
        /// </summary>
        private byte[] getLoginPacketAck()
        {
            List<byte> response = new List<byte>();

            List<byte> data = new List<byte>();

            response.Add(120);  // header
            response.Add(120);  // header

            data.Add(5);       // length, hex length of protocol + serial + calc
            data.Add(1);        // protocol number

            data.AddRange(this.SequenceNumberBytes);  // in this case the sequence
            // The CRC is taken from this array, so anything added to data after this point would
            // be sent without being covered by the checksum.
            var byteData = data.ToArray();

            response.AddRange(byteData);                               // add the data
            response.AddRange(G900LSConstants.GetCRCAsByteArray(byteData));       // crc

            response.Add(13);   //stop
            response.Add(10);   //stop

            return response.ToArray();
        }

        /// <summary>
        /// Same layout as the login reply, with protocol number 19 in place of 1; the length byte
        /// stays fixed at 5.
        /// </summary>
        private byte[] getStatusInformationAck()
        {
            List<byte> response = new List<byte>();

            List<byte> data = new List<byte>();

            response.Add(120);              // header
            response.Add(120);              // header

            data.Add(5);                   // length, hex length of protocol + serial + calc
            data.Add(19);                   // protocol number

            data.AddRange(this.SequenceNumberBytes);      // in this case the sequence
            var byteData = data.ToArray();

            response.AddRange(byteData);                               // add the data
            response.AddRange(G900LSConstants.GetCRCAsByteArray(byteData));       // crc

            response.Add(13);               //stop
            response.Add(10);               //stop

            return response.ToArray();
        }

        /// <summary>
        /// Every frame found becomes its own object sharing the same client. Bytes before the first
        /// header, between frames or after the last complete frame are discarded.
        /// </summary>
        public static List<G900LSReceivedData> NormalizeData(TMClientReceivedData args)
        {
            List<G900LSReceivedData> ret = new List<G900LSReceivedData>();

            var datas = splitMultipleMessages(args.Data);
            foreach (var data in datas)
            {
                var ijd = new G900LSReceivedData(args.Client, data);
                ret.Add(ijd);
            }

            return ret;
        }

        private static List<byte[]> splitMultipleMessages(byte[] data)
        {
            List<byte[]> ret = new();

            int offset = 0;

            do
            {
                int? startIndex = getMessageStartIndex(data, offset);
                // With no header, or no terminator after it, the loop ends; an incomplete trailing
                // frame is dropped rather than kept for a later buffer.
                if (startIndex == null)
                    break;
                int? endIndex = getMessageEndIndex(data, (int)startIndex);
                if (endIndex == null)
                    break;

                // The +2 keeps the 0x0D 0x0A terminator in the copy. Example: header at 0 and
                // terminator at 8 give 8 - 0 + 2 = 10 bytes, indices 0 to 9.
                int messageSize = (int)endIndex - (int)startIndex + 2;
                byte[] msg = new byte[messageSize];
                Buffer.BlockCopy(data, (int)startIndex, msg, 0, messageSize);
                ret.Add(msg);

                if (endIndex >= data.Length)
                    break;

                // The next header search starts at the 0x0A just after the 0x0D, so back-to-back
                // frames in one buffer are found in turn.
                offset = (int)endIndex + 1;
            }
            while (offset < data.Length);

            return ret;
        }

        /// <summary>
        /// Returns the index of the first 0x78 0x78 pair at or after offset, or null when no such
        /// pair fits before the end of the buffer.
        /// </summary>
        private static int? getMessageStartIndex(byte[] data, int offset)
        {
            int? ret = null;

            for (int i = offset; i + 1 < data.Length; i++)
            {
                byte b = data[i];
                byte n = data[i + 1];

                if (b == 0x78 && n == 0x78)
                {
                    ret = i;
                    break;
                }
            }

            return ret;
        }

        private static int? getMessageEndIndex(byte[] data, int offset)
        {
            int? ret = null;

            // The length byte after the header counts protocol number, content, serial and CRC,
            // so the terminator is expected right after them.
            int lengthIndex = offset + 2;
            if (lengthIndex < data.Length)
            {
                // Example: header at 0 and length byte 5 at index 2 give expected = 2 + 1 + 5 = 8,
                // so indices 8 and 9 must hold 0x0D 0x0A for the length to be accepted.
                int expected = lengthIndex + 1 + data[lengthIndex];
                if (expected + 1 < data.Length && data[expected] == 0x0D && data[expected + 1] == 0x0A)
                    return expected;
            }

            // When the length does not lead to a terminator, the first 0x0D 0x0A after the header
            // is taken.
            for (int i = offset; i + 1 < data.Length; i++)
            {
                byte b = data[i];
                byte n = data[i + 1];

                if (b == 0x0D && n == 0x0A)
                {
                    ret = i;
                    break;
                }
            }

            return ret;
        }

    }
}
