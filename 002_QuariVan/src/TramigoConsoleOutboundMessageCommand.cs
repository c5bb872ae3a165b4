/*
 * Sends a text message to a Tramigo device. It reuses the header of the last processed packet,
 * appends a message body, and patches the header's total length and CRC before writing the bytes
 * to the client connection.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using QuariVan.EF;

namespace QuariVan
{
    public class TramigoConsoleOutboundMessageCommand : OutboundMessageCommand
    {
        TramigoProcessedData processed;
		
		public TramigoConsoleOutboundMessageCommand(Device device,TMClientReceivedData conn, TramigoProcessedData processed):base(device, conn){
            this.processed = processed;
		}


        public override bool send(OutboundSMS sms)
        {
            return send(sms.MessageText);
        }

        public bool send(string message)
        {
            try
            {
                List<byte> packet1 = new List<byte>();
                List<byte> packet2 = new List<byte>();

                byte[] msgBytes = Encoding.ASCII.GetBytes(message);

                // ToArray copies the header, so the patches below do not alter
                // processed.HeaderBytes.
                byte[] firstPartBytes = processed.HeaderBytes.ToArray();
                packet1.Add(0x32);
                UInt16 msgBytesCount = (ushort)msgBytes.Length;
                Byte[] msgBytesCountBytes = BitConverter.GetBytes(msgBytesCount);
                packet1.AddRange(msgBytesCountBytes);
                packet1.Add(0x01);
                packet1.Add(0x00);

                packet1.AddRange(msgBytes);
                byte[] p1Array = packet1.ToArray();

                // The 5 counts the body's fixed bytes: the leading 0x32, the two length bytes and
                // 0x01 0x00. For example, a 16-byte header with a 3-byte message gives 16 + 3 + 5
                // = 24, which is written at header offsets 1–2 in BitConverter (host) byte order.
                UInt16 msgByteCount = (ushort)(processed.HeaderBytes.Length + msgBytesCount + 5);
                Byte[] msgByteCountBytes = BitConverter.GetBytes(msgByteCount);

                Buffer.BlockCopy(msgByteCountBytes.ToArray(), 0, firstPartBytes, 1, 2);

                packet2.AddRange(firstPartBytes);
                packet2.AddRange(p1Array);

                byte[] packetArray = packet2.ToArray();

                // The CRC is computed over the finished packet while offsets 3–4 still hold the
                // copied header's bytes, then written into those offsets. A null CRC aborts the
                // send with false.
                ushort? crc = TramigoProcessedData.ComputeCrc(packetArray);
                if (!crc.HasValue)
                    return false;
                byte[] crcBytes = BitConverter.GetBytes(crc.Value);
                Buffer.BlockCopy(crcBytes, 0, packetArray, 3, 2);

                _conn.Client.Send(packetArray);
            } catch (Exception ex)
            {
                _logger.Info("Failed sending command: " + ex.Message);
                return false;
            }
            return true;
        }
    }
}
