/*
 * Builds a text-command frame and writes it to the device's client connection, reusing the serial
 * number of the packet last received on that connection. The CRC covers every byte between the
 * start bytes and the CRC itself, and send returns false after logging if any step throws.
 */
using QuariVan.EF;

namespace QuariVan;

/// <summary>
/// Outbound message command for the Blackrock protocol.
/// Sends the message text to the device as a server command packet (with CRC-16).
/// </summary>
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
            byte[] startBytes = new byte[] { 0x78, 0x78 };
            byte[] protocolNumber = new byte[] { 0x80 };
            // Takes the two bytes six and five from the end of the received packet; a packet
            // shorter than six bytes makes the copy throw, which ends in the catch and a false
            // result.
            byte[] informationSerialNumber = BlackRockProcessor.GetMessageSequenceNumberBytes(_receivedData.Data);
            byte[] serverFlagBit = new byte[] { 0x00, 0x00, informationSerialNumber[0], informationSerialNumber[1] };
            byte[] command = System.Text.Encoding.ASCII.GetBytes(message);
            byte[] stopBytes = new byte[] { 0x0D, 0x0A };

            byte contentLength = (byte)(serverFlagBit.Length + command.Length);
            // For the text "AB", contentLength is 4 + 2 = 6 and this sum is 1 + 6 + 2 + 2 + 1 + 2
            // = 14; the byte casts keep only the low eight bits.
            byte contentLengthWithProtocolNumber = (byte)(protocolNumber.Length + contentLength + informationSerialNumber.Length + 2 + 1 + 2);

            var paramsForCRC = new List<byte>();
            paramsForCRC.Add(contentLengthWithProtocolNumber);
            paramsForCRC.AddRange(protocolNumber);
            paramsForCRC.Add(contentLength);
            paramsForCRC.AddRange(serverFlagBit);
            paramsForCRC.AddRange(command);
            paramsForCRC.AddRange(new byte[] { 0x00, 0x02 });
            paramsForCRC.AddRange(informationSerialNumber);

            byte[] errorCode = BitConverter.GetBytes(CRCHelper.C32GetCRC16(paramsForCRC.ToArray(), 0, paramsForCRC.Count));
            // GetBytes yields the low byte first on a little-endian host, so reversing puts the
            // CRC high byte first.
            Array.Reverse(errorCode);

            var outbound = new List<byte>();
            outbound.AddRange(startBytes);
            outbound.AddRange(paramsForCRC.ToArray());
            outbound.AddRange(errorCode);
            outbound.AddRange(stopBytes);

            _conn.Client.Send(outbound.ToArray());
        }
        catch (Exception ex)
        {
            _logger.Info("Failed sending command: " + ex.Message);
            return false;
        }

        return true;
    }
}
