namespace QuariVan
{
    /// <summary>
    /// A firmware file cut into the packets sent to the device, read by packet index.
    /// </summary>
    public interface ITramigoFwFile
    {
        int PacketSize { get; }
        byte[] GetPacketAtIndex(int index);
    }
}
