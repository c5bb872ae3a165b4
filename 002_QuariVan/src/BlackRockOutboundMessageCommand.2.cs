/*
 * Wraps a text command in a protocol 0x80 frame and writes it to the device's connection. It
 * reuses the serial number found six bytes from the end of the last packet received on that
 * connection. The frame is 78 78, a length byte, 0x80, a command length, a four-byte header ending
 * in that serial, the ASCII text, 00 02, the serial again, a big-endian CRC over everything after
 * the start bytes, and 0D 0A.
 */
using System;
using QuariVan.EF;

namespace QuariVan
{
    public class BlackRockOutboundMessageCommand : OutboundMessageCommand
    {
        private TMClientReceivedData _receivedData;
        public BlackRockOutboundMessageCommand(Device device, TMClientReceivedData conn) : base(device, conn)
        {
            _receivedData = conn;
        }

        public override bool send(OutboundSMS sms)
        {
            return send(sms.MessageText);
        }

        public bool send(string message)
        {
            try
            {
                byte[] protoHeader = new byte[] { 0x78, 0x78 };
                byte[] protoNumber = new byte[] { 0x80 };
                byte[] msgSequenceNumber = BlackRockProcessor.GetMessageSequenceNumberBytes(_receivedData.Data);
                byte[] dataHeader = new byte[] { 0, 0, msgSequenceNumber[0], msgSequenceNumber[1] };
                // Encoding.ASCII replaces characters outside 0-127 with '?', so non-ASCII text is
                // sent altered.
                byte[] dataMessage = System.Text.Encoding.ASCII.GetBytes(message);
                byte[] htmlEnd = new byte[] { 0x0D, 0x0A };
                byte commandByte = (byte)(dataHeader.Length + dataMessage.Length);
                // For a 7-character message, commandByte is 4+7=11 and contentByte is
                // 1+11+2+2+1+2=19. That equals the bytes from the protocol number through the CRC
                // (1+1+4+7+2+2+2). Both casts wrap once the total passes 255.
                byte contentByte = (byte)(protoNumber.Length + commandByte + msgSequenceNumber.Length + 2 + 1 + 2);

                var outBuff = new System.Collections.Generic.List<byte>();
                outBuff.Add(contentByte);
                outBuff.AddRange(protoNumber);
                outBuff.Add(commandByte);
                outBuff.AddRange(dataHeader);
                outBuff.AddRange(dataMessage);
                outBuff.AddRange(new byte[] { 0x00, 0x02 });
                outBuff.AddRange(msgSequenceNumber);

                // The CRC covers the length byte onward because the start bytes are added only
                // afterwards. BitConverter gives host byte order, and the reverse puts the high
                // byte first on little-endian machines.
                byte[] crc16 = BitConverter.GetBytes(TMShared.CRCHelper.C32GetCRC16(outBuff.ToArray(), 0, outBuff.Count));
                Array.Reverse(crc16);

                var blockSend = new System.Collections.Generic.List<byte>();
                blockSend.AddRange(protoHeader);
                blockSend.AddRange(outBuff.ToArray());
                blockSend.AddRange(crc16);
                blockSend.AddRange(htmlEnd);
                _conn.Client.Send(blockSend.ToArray());
            }
            catch (Exception ex)
            {
                // Any failure, including received data too short to read the serial from, is
                // logged at Info level and reported as false rather than thrown.
                _logger.Info("Failed sending command: " + ex.Message);
                return false;
            }
            return true;
        }
    }
}
