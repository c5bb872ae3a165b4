/*
 * Pairs a destination device with its client connection and sends one outbound message over that
 * connection, returning success as a bool. Any exception from the send is logged and turned into
 * false, so callers never see it. send is virtual so subclasses can change how delivery works.
 */
using System;
using NLog;
using QuariVan.EF;

namespace QuariVan
{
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
            get
            {
                return _device;
            }
        }

        public TMClientReceivedData Client
        {
            get
            {
                return _conn;
            }
        }

        public virtual bool send(OutboundSMS sms)
        {
            // A failed send is treated as a closed socket.
            try
            {
                // Only MessageText goes over the wire; the other OutboundSMS fields play no part
                // in this send.
                _conn.Client.Send(sms.MessageText);
            }
            catch (Exception ex)
            {
                _logger.Info("Failed sending command: " + ex.Message);
                return false;
            }

            return true;
        }

    }
}
