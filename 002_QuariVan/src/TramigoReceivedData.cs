/*
 * Wraps bytes read from a Tramigo client and splits a read that holds several packets into one
 * item per packet, using the length each header declares. NormalizeData picks the splitter by the
 * first byte: M2Mv2 and M2Mv4 share a length-field walk, legacy data goes through a header-checked
 * walk, and everything else stays as one item. The static GetIs* tests and the matching instance
 * properties classify the buffer by its leading bytes, and IsValid combines the protocol check
 * with an exact-length check. Append and Prepend replace the held buffer with a joined copy, and
 * GetAck routes to the protocol processor that builds the reply.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using QuariVan.EF;

namespace QuariVan
{
    public class TramigoReceivedData : TMClientReceivedData
    {
        /// <summary>
        /// Limits how many packets the legacy splitter takes; bytes after the tenth packet are left
        /// out of its output.
        /// </summary>
        const int MAX_SPLIT_RETRY = 10;
        /// <summary>
        /// The 2-byte length field sits right after the 1-byte protocol code.
        /// </summary>
        public const int DATA_LENGTH_OFFSET = 1;
        public const int DATA_LENGTH_SIZE = 2;

        public TramigoReceivedData(ITMClient client, byte[] data) : base(client, data)
        {
        }

        public TramigoReceivedData(TMClientReceivedData tmClientReceivedData) : base(tmClientReceivedData)
        {
        }
        public static List<TramigoReceivedData> NormalizeData(TMClientReceivedData args)
        {
            // Each splitter is reached only with a non-empty buffer, so its null return for empty
            // input never comes back through here.
            if(GetIsM2Mv2(args.Data) || GetIsM2Mv4(args.Data))
            {
                return splitMultipleM2Mv2Data(args);
            }
            else if(GetIsLegacy(args.Data))
            {
                return splitMultipleLegacyData(args);
            }

            // M2Mv1 data and unrecognised data are passed on as a single item without splitting.
            return new List<TramigoReceivedData> { new TramigoReceivedData(args) };
        }

        public static List<TramigoReceivedData> splitMultipleLegacyData(TMClientReceivedData args)
        {
            var client = args.Client;
            var bytes = args.Data;
            List<TramigoReceivedData> output = new List<TramigoReceivedData>();
            if (bytes == null || bytes.Length == 0) return null;

            int index = 0;

            int splitCount = 0;
            do
            {
                // Each pass copies the unread tail so that the header checks below start at the
                // current packet.
                int remainderBytesCount = (bytes.Length - index);
                remainderBytesCount = remainderBytesCount > 0 ? remainderBytesCount : 0;
                byte[] remainderBytes = new byte[remainderBytesCount];
                Array.Copy(bytes, index, remainderBytes, 0, remainderBytesCount);

                if (TramigoProcessor.IsValidHeader(remainderBytes))
                {
                    int? expectedPacketLen = TramigoProcessor.GetExpectedPacketLength(remainderBytes);
                    if (expectedPacketLen == null) {
                        // A header whose protocol has no length reader stops splitting, and the
                        // input is returned unchanged.
                        return new List<TramigoReceivedData> { new TramigoReceivedData(args) };
                    }

                    int _expectedPacketLen = (int)expectedPacketLen;

                    //if its the only packet in data, return the whole thing
                    if (index == 0 && _expectedPacketLen == bytes.Length)
                    {
                        return new List<TramigoReceivedData> { new TramigoReceivedData(args) };
                    }

                    // Example: 50 bytes whose first header declares 30 and whose second header
                    // declares 20 give two chunks of 30 and 20 bytes.
                    if (_expectedPacketLen <= remainderBytes.Length)
                    {
                        byte[] chunk = new byte[_expectedPacketLen];
                        Array.Copy(remainderBytes, 0, chunk, 0, _expectedPacketLen);

                        index += _expectedPacketLen;

                        var splitArgs = new TramigoReceivedData(client, chunk);

                        output.Add(splitArgs);
                    }
                    else {
                        // A declared length longer than what is left means the packet is
                        // incomplete. The rest is kept as one partial item, and index reaches the
                        // end, which ends the loop.
                        byte[] tRemainderBytes = new byte[remainderBytes.Length];
                        Array.Copy(bytes, index, tRemainderBytes, 0, remainderBytes.Length);

                        index += remainderBytes.Length;

                        var splitArgs = new TramigoReceivedData(client, tRemainderBytes);

                        output.Add(splitArgs);
                    }
                }
                else if (GetIsValidProtocol(bytes))
                {
                    // The test above looks at the first byte of the whole input, not of the tail.
                    // For legacy input, a tail too short for a header is therefore still kept as a
                    // final item.
                    var splitArgs = new TramigoReceivedData(client, remainderBytes);
                    output.Add(splitArgs);
                    break;
                }
                else
                {
                    // Data with no recognised protocol ends the walk, keeping whatever was split
                    // so far.
                    break;
                }

                splitCount++;
            } while (splitCount < MAX_SPLIT_RETRY && index < bytes.Length);

            return output;
        }
        public static List<TramigoReceivedData> splitMultipleM2Mv2Data(TMClientReceivedData args)
        {
            var client = args.Client;
            var bytes = args.Data;
            List<TramigoReceivedData> output = new List<TramigoReceivedData>();
            if (bytes == null || bytes.Length == 0) return null;

            int index = 0;

            int splitCount = 0;
            // A buffer that does not start with a complete header is returned whole.
            if (!TramigoProcessor.IsValidHeader(bytes))
            {
                TramigoReceivedData splitArgs = new TramigoReceivedData(client, bytes);
                output.Add(splitArgs);
                return output;
            }
            do
            {
                byte[] completeM2MPacket = GetCompleteM2MPacket(bytes, index);

                // A non-positive length field yields null and stops the walk, and any bytes after
                // that point are left out of the output.
                if (completeM2MPacket == null || completeM2MPacket.Length == 0) break;

                var splitArgs = new TramigoReceivedData(client, completeM2MPacket);
                output.Add(splitArgs);
                // Each returned piece has at least one byte, so index always grows and the loop
                // ends once the buffer is used up.
                index += completeM2MPacket.Length;
                splitCount++;
            } while (index < bytes.Length);

            return output;
        }

        public static int GetCompleteM2MPacketDataLength(byte[] data, int offset)
        {
            // Returns 0 when fewer than 3 bytes remain, too few to hold the length field.
            int bytesCount = (data.Length - offset);
            if (bytesCount >= DATA_LENGTH_OFFSET + DATA_LENGTH_SIZE)
            {
                byte[] bytes = new byte[bytesCount];
                Array.Copy(data, offset, bytes, 0, bytesCount);
                // Signed 16-bit read in the host's byte order, so a field above 32767 comes back
                // negative.
                int len = BitConverter.ToInt16(bytes, DATA_LENGTH_OFFSET);
                return len;
            }
            return 0;

        }

        public static byte[] GetCompleteM2MPacket(byte[] data, int offset)
        {
            int remainingCount = (data.Length - offset);
            // One or two trailing bytes cannot hold a length field and are returned as they are.
            if (remainingCount > 0 && remainingCount < DATA_LENGTH_OFFSET + DATA_LENGTH_SIZE)
            {
                byte[] tail = new byte[remainingCount];
                Array.Copy(data, offset, tail, 0, remainingCount);
                return tail;
            }
            int packetDataLength = GetCompleteM2MPacketDataLength(data, offset);
            // When the declared length reaches or passes the end, everything left is returned,
            // whether it is an exact final packet or a cut-off one. Example: 40 bytes at offset 25
            // with 15 declared give 15 bytes, and with 20 declared also give the 15 that are left.
            if(data.Length <= offset + packetDataLength)
            {
                int bytesCountOOO = (data.Length - offset);
                byte[] bytesOOO = new byte[bytesCountOOO];
                Array.Copy(data, offset, bytesOOO, 0, bytesCountOOO);
                return bytesOOO;
            }
            // Reached only when the declared length fits; a zero or negative length stops
            // splitting.
            if(packetDataLength <= 0)
            {
                return null;
            }
            byte[] bytes = new byte[packetDataLength];
            Array.Copy(data, offset, bytes, 0, packetDataLength);
            return bytes;
        }
        public static bool GetIsValidProtocol(byte[] data)
        {
            // Tests only the leading bytes, not the length or the checksum.
            return GetIsM2Mv4(data) || GetIsM2Mv2(data) || GetIsM2Mv1(data) || GetIsLegacy(data);
        }

        public bool IsValidProtocol
        {
            get
            {
                return GetIsValidProtocol(this._data);
            }
        }

        public bool IsValidHeader
        {
            get{
                return TramigoProcessor.IsValidHeader(this._data);
            }
        }

        public static bool GetIsM2Mv4(byte[] data)
        {
            return data != null && data.Length > 0 && data[0] == 0x04;
        }

        public bool IsM2Mv4
        {
            get{
                return this._data != null && this._data.Length > 0 && this._data[0] == 0x04;
            }
        }
        public static bool GetIsM2Mv2(byte[] data)
        {
            return data != null && data.Length > 0 && data[0] == 0x02;
        }
        
        public bool IsM2Mv2
        {
            get{
                return this._data != null && this._data.Length > 0 && this._data[0] == 0x02;
            }
        }

        public static bool GetIsM2Mv1(byte[] data)
        {
            if(data != null && data.Length > 1)
            {
                byte b1 = data[0];
                byte b2 = data[1];
                // Requires a zero second byte, so a 1-byte buffer starting with 0x01 is not
                // treated as M2Mv1.
                return b1 == 0x01 && b2 == 0x00;
            }

            return false;
        }
            
        
        public bool IsM2Mv1
        {
            get{
                // Unlike GetIsM2Mv1, this tests only the first byte, so GetAck takes the M2Mv1
                // path for any data starting with 0x01.
                return this._data != null && this._data.Length > 0 && this._data[0] == 0x01;
            }
        }

        public static bool GetIsLegacy(byte[] data)
        {
            return data != null && data.Length > 0 && data[0] == 0x80;
        }
        
        public bool IsLegacy
        {
            get{
                return this._data != null && this._data.Length > 0 && this._data[0] == 0x80;
            }
        }

        public static bool GetIsValidLength(byte[] data)
        {
            bool output = false;

            if (data == null || data.Length == 0)
            {
                return false;
            }


            if (TramigoProcessor.IsValidHeader(data))
            {
                int? expectedPacketLen = TramigoProcessor.GetExpectedPacketLength(data);
                if (expectedPacketLen == null)
                {
                    return false;
                }
                // Valid only when the declared length equals the buffer length exactly; a buffer
                // with extra or missing bytes fails.
                output = ((int)expectedPacketLen) == data.Length;
            }

            return output;
        }

        public bool IsValidLength
        {
            get
            {
                return GetIsValidLength(this._data);
            }

        }

        public bool IsValid
        {
            get
            {
                bool output = false;
                // M2Mv1 data counts as valid without any header or length check.
                if(GetIsM2Mv1(this._data))
                {
                    return true;
                }
    
                if (this._data != null && this._data.Length > 0)
                {
                    output = GetIsValidProtocol(this._data) && GetIsValidLength(this._data);
                }

                return output;
            }
        }

        public void Append(byte[] extra)
        {
            // _data must be non-null. The held array is replaced by a new one, so references to
            // the old buffer keep the old bytes.
            byte[] myArray = this._data;
            int retLength = myArray.Length + extra.Length;

            this._data = new byte[retLength];

            Buffer.BlockCopy(myArray, 0, this._data, 0, myArray.Length);
            Buffer.BlockCopy(extra, 0, this._data, myArray.Length, extra.Length);
        }

        public void Prepend(byte[] extra)
        {
            byte[] myArray = this._data;
            int retLength = myArray.Length + extra.Length;

            this._data = new byte[retLength];

            // The extra bytes come first, followed by the held bytes.
            Buffer.BlockCopy(extra, 0, this._data, 0, extra.Length);
            Buffer.BlockCopy(myArray, 0, this._data, extra.Length, myArray.Length);
        }

        public byte[] GetAck()
        {
            // Legacy is tested first; data that matches no protocol gets null.
            if(this.IsLegacy) {
                return TramigoLegacyProcessor.GetAck(this._data);
            }else if(this.IsM2Mv1) {
                return TramigoM2Mv1Processor.GetAck(this._data);
            }else if(this.IsM2Mv2) {
                return TramigoM2Mv2Processor.GetAck(this._data);
            }else if(this.IsM2Mv4) {
                return TramigoM2Mv4Processor.GetAck(this._data);
            }

            return null;
        }
    }
}
