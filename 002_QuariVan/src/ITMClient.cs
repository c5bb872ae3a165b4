using System;

namespace QuariVan
{
    /// <summary>
    /// One accepted device connection and the device it has been identified as.
    /// </summary>
    public interface ITMClient
    {
        string RemoteEndPoint { get; }
        string IMEI { get; set; }
        QuariVan.EF.Device Device { get; set; }
        DateTime ConnectedAt { get; }
        ITcpClientAdapter Connection { get; }

        void Send(string text);
        void Send(byte[] response);
    }
}
