/*
 * Sends an outbound message's text over a client connection and reports success as a bool, which
 * the outbound services use to decide whether to mark the row sent.
 */
namespace QuariVan
{
    using NLog;
    using System;
    using QuariVan.EF;

    public class OutboundMessageCommand
    {
        protected Device _device;
        protected TMClientReceivedData _conn;
        protected ILogger _logger = LogManager.GetCurrentClassLogger();

        public OutboundMessageCommand(Device device, TMClientReceivedData conn)
        {
            _device = device;
            _conn = conn;
        }

        public Device Destination
        {
            get { return _device; }
        }
        public TMClientReceivedData Client
        {
            get { return _conn; }
        }

        public virtual bool send(OutboundSMS sms)
        {
            // Any exception, including one from a null message, is logged and returned as false
            // rather than thrown.
            try
            {
                _conn.Client.Send(sms.MessageText);
            }
            catch (Exception e)
            {
                _logger.Info("Failed sending command: " + e.Message);
                return false;
            }

            return true;
        }
    }
}
