/*
 * Exposes slices of a received frame's bytes, building a new array on every property read.
 */
namespace QuariVan;

public class C32ReceivedData : TMClientReceivedData
{
    public C32ReceivedData(ITMClient client, byte[] data) : base(client, data)
    {
    }

    public C32ReceivedData(TMClientReceivedData tmClientReceivedData) : base(tmClientReceivedData)
    {
    }

    /// <summary>
    /// Ten framing bytes are excluded: a 30-byte frame gives 20, copied from index 4.
    /// </summary>
    public int ContentLength => Data.Length - 10;

    public byte[] ContentBytes
    {
        get
        {
            var length = ContentLength;
            var bytes = new byte[length];
            Buffer.BlockCopy(Data, 4, bytes, 0, length);
            return bytes;
        }
    }

    public byte[] LBSBytes
    {
        get
        {
            var bytes = new List<byte>();

            // Byte 3 selects the block: 18 copies 8 bytes and 22 copies 9, both from index 22, and
            // any other value returns an empty array.
            if (_data[3] == 18) // LBS Location Data
            {
                var lbsBytes = new byte[8];
                Buffer.BlockCopy(_data, 22, lbsBytes, 0, 8);
                bytes.AddRange(lbsBytes);
            }
            else if (_data[3] == 22) // 0x16
            {
                var lbsBytes = new byte[9];
                Buffer.BlockCopy(_data, 22, lbsBytes, 0, 9);
                bytes.AddRange(lbsBytes);
            }

            return bytes.ToArray();
        }
    }
}
