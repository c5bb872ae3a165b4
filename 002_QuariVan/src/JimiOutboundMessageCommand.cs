/*
 * Frames a text command as a Jimi server-command packet and writes it to the device's socket. The
 * frame is 0x78 0x78, then a length byte, protocol 0x80, a command-length byte, a four-byte flag,
 * the ASCII text, the English language code and the sequence bytes from the received data, then a
 * CRC and 0x0d 0x0a. send(OutboundSMS) forwards only the message text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuariVan.EF;

namespace QuariVan
{
    public class JimiOutboundMessageCommand : OutboundMessageCommand
    {
        static readonly byte[] LANGUAGE_ENGLISH = { 0x00, 0x02 };
        private JimiReceivedData _receivedData;

        public JimiOutboundMessageCommand(EF.Device device, TMClientReceivedData conn) : base(device, conn)
        {
            // A connection that is already Jimi data is reused as is; any other is wrapped so its
            // sequence number bytes can be read.
            if (conn is JimiReceivedData)
            {
                _receivedData = (JimiReceivedData)conn;
            }
            else
            {
                _receivedData = new JimiReceivedData(conn);
            }
        }

        public override bool send(OutboundSMS sms)
        {
            return send(sms.MessageText);   
        }

        public bool send(string message)
        {
            try
            {
                byte[] startBit = new byte[] { 0x78, 0x78 };

                byte[] protocalNumber = new byte[] { 0x80 };

                /* Content = server flag bit + command length + command content +language
                 + serial number
                 * */

                // content bit = 4 byte server flag + command content
                byte[] serverBit = _receivedData.SequenceNumberBytes;
                // Two zero bytes followed by the first two sequence bytes; a sequence shorter than
                // two bytes throws here and send returns false.
                byte[] flagBit = new byte[] { 0x00, 0x00, serverBit[0], serverBit[1] };
                byte[] contentBit = Encoding.ASCII.GetBytes(message);
                // For example, "RESET#" gives 4 + 6 = 10. The byte cast wraps once the total
                // passes 255.
                byte commandLength = (byte)(flagBit.Length + contentBit.Length);


                /* length = Command Length + Language + Serial length
                 * = 1 + commandlength(Flag Bit + Content) + language + servial length*/
                byte dataLength = (byte)(protocalNumber.Length + 1 + flagBit.Length
                    + contentBit.Length + LANGUAGE_ENGLISH.Length + serverBit.Length + 2);


                // get the bytes to calculate the CRC16
                List<byte> crc16Bytes = new List<byte>();
                // The CRC covers everything from the length byte through the serial bytes, but not
                // the start bits; this same list then becomes the packet body.
                crc16Bytes.Add(dataLength);
                crc16Bytes.AddRange(protocalNumber);
                crc16Bytes.Add(commandLength);
                crc16Bytes.AddRange(flagBit);
                crc16Bytes.AddRange(contentBit);
                crc16Bytes.AddRange(LANGUAGE_ENGLISH);
                crc16Bytes.AddRange(serverBit);

                // calculate crc16
                byte[] crc16 = JimiConstants.GetCRCAsByteArray(crc16Bytes.ToArray());

                List<byte> resultBytes = new List<byte>();

                // start bit
                resultBytes.AddRange(startBit);

                
                // crc bit
                resultBytes.AddRange(crc16Bytes);
                resultBytes.AddRange(crc16);

                // stop bit = 0d 0a
                resultBytes.Add(0x0d);
                resultBytes.Add(0x0a);

                // send results
                _conn.Client.Send(resultBytes.ToArray());

               
            }
            catch (Exception ex)
            {
                // Encoding, CRC and socket failures all end here and report false instead of
                // throwing.
                _logger.Info("Failed sending command: " + ex.Message);
                return false;
            }
            return true;
        }
    }
}
