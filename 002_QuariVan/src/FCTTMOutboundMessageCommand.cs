/*
 * Sends a text command to a device as one frame. The payload is type byte 0x10, a one-byte length
 * and the message bytes, wrapped in a header and footer built from the device's received-data
 * state. Texts longer than 255 characters are cut to 255 so the length fits one byte. Any failure
 * is logged and returned as false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuariVan.EF;

namespace QuariVan
{
    public class FCTTMOutboundMessageCommand : OutboundMessageCommand
    {
        private FCTTMReceivedData _receivedData;

        public FCTTMOutboundMessageCommand(Device device, FCTTMReceivedData conn) : base(device, conn)
        {
            _receivedData = conn;
        }

        public override bool send(OutboundSMS sms)
        {
            String message = sms.MessageText;
            return send(message);
        }

        public bool send(String message)
        {
            try
            {

                List<byte> frame = new List<byte>();

                byte typeCommandMessage = 0x10;

                if (message.Length > 255)
                {
                    message = message.Substring(0, 255);
                }

                // This counts characters, which equals the byte count only if StringToBytes yields
                // one byte per character.
                byte msgSize = (byte)message.Length;

                List<byte> halfPayLoad = new List<byte>();

                byte[] messageData = Helper.StringToBytes(message);

                halfPayLoad.Add(typeCommandMessage);
                halfPayLoad.Add(msgSize);
                halfPayLoad.AddRange(messageData);


                // The footer is computed from both the header and the payload, so the header must
                // be built first.
                List<byte> header = FCTTMReceivedData.GetServerHeader(_receivedData, halfPayLoad.ToArray());
                List<byte> footer = FCTTMReceivedData.GetServerFooter(_receivedData, header.ToArray(), halfPayLoad.ToArray());


                frame.AddRange(header);
                frame.AddRange(halfPayLoad.ToArray());
                frame.AddRange(footer);

                _conn.Client.Send(frame.ToArray());

            }
            catch (Exception e)
            {
                _logger.Info("Failed sending command: "+e.Message);
                return false;
            }

            return true;
        }

        }
}
