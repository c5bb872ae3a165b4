/*
 * Sends a text command to a connected device, framing it with the supplier name and device
 * identifier taken from that connection's processed data.
 */
using QuariVan.EF;
using QuariVan.EFCache;

namespace QuariVan;


public class ElraTraG0OutboundMessageCommand : OutboundMessageCommand
{
    ElraTraG0ProcessedData _processed;
    const string KEY_FCT_FORCE_DEFAULT_SETTINGS = "FCT_FORCE_DEFAULT_SETTINGS_{0}";
    const int KEY_FCT_FORCE_DEFAULT_SETTINGS_TIMEOUT_MIN = -60;

    public ElraTraG0OutboundMessageCommand(Device device, ElraTraG0ReceivedData conn, ElraTraG0ProcessedData processed, ICache cache) : base(device, conn)
    {
        _processed = processed;
    }

    public override bool send(OutboundSMS sms)
    {
        return send(sms.MessageText);
    }

    public bool send( string message )
    {
        try
        {
            // For example, "STUP,142702,60" sent to supplier "AB" with identifier "123" goes out
            // as "*AB,123,STUP,142702,60#".
            string msg = string.Format( "*{0},{1},{2}#", _processed.SupplierName, _processed.IMEI, message );            
            _conn.Client.Send( msg );
        } catch ( Exception e )
        {
            _logger.Info("Failed sending command: " + e.Message);
            return false;
        }
        return true;
    }
}
