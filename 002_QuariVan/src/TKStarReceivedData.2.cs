/*
 * Received-data type whose NormalizeData does no splitting: it returns a single-item list sharing
 * the incoming client and the same byte array, not a copy.
 */
namespace QuariVan;

public class TKStarReceivedData:TMClientReceivedData
{
    public TKStarReceivedData(ITMClient client, byte[] data) : base(client, data)
    {
    }

    public TKStarReceivedData(TMClientReceivedData tmClientReceivedData) : base(tmClientReceivedData)
    {
    }

    public static List<TKStarReceivedData> NormalizeData(TMClientReceivedData args)
    {
        return new List<TKStarReceivedData>() {new TKStarReceivedData(args)};
    }
    
    private static List<byte[]> splitMultipleMessages(byte[] data)
    {
        return null;
    }
}
