/*
 * Holds one connected device's send callback, last inbound UTC time, connection key and device
 * record.
 */
using System;

namespace QuariVan
{
    public class DeviceConnection
    {
        public Func<EF.OutboundSMS, bool> Send { get; set; }
        public DateTime LastInboundUtc { get; set; }
        public string ConnectionKey { get; set; }
        public EF.Device Device { get; set; }
    }
}
