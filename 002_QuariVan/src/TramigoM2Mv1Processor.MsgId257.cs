/*
 * Decodes message 257. It runs the message-256 decoder on the same buffer, then adds fields from
 * byte 64 onward to the shared dynamic ContentObject, using three length bytes to cap the UTF-8
 * decoding of each fixed-width name field.
 */
using System.Text;

namespace QuariVan;

public partial class TramigoM2Mv1Processor : TramigoProcessor
{
    private static void processMsgId257(byte[] bytes, TramigoProcessedData dest)
    {
        // This must run first, since it fills ContentObject, which the lines below extend.
        processMsgId256(bytes, dest);

        dynamic processedData = dest.ContentObject;
        processedData.Type = MSG_ID_257;

        byte id1Length = bytes[64];
        processedData.id1Length = id1Length;

        byte id2Length = bytes[65];
        processedData.id2Length = id2Length;

        byte id3Length = bytes[66];
        processedData.id3Length = id3Length;
        processedData.reserved = bytes[67];

        processedData.mClass = BitConverter.ToUInt16(bytes, 68);

        processedData.countryCode = BitConverter.ToUInt16(bytes, 70);
        processedData.countryCodeBytes = new byte[2];
        Buffer.BlockCopy(bytes, 70, processedData.countryCodeBytes, 0, 2);
        // countryCode ends up as these two bytes decoded as text, replacing the number set above.
        processedData.countryCode = Encoding.UTF8.GetString(processedData.countryCodeBytes);

        processedData.name1Bytes = new byte[40];
        Buffer.BlockCopy(bytes, 72, processedData.name1Bytes, 0, 40);
        // An id1Length of 50 decodes all 40 bytes; 0 gives an empty string.
        processedData.name1 = Encoding.UTF8.GetString(processedData.name1Bytes, 0, Math.Min((int)id1Length, 40));

        processedData.name2Bytes = new byte[30];
        Buffer.BlockCopy(bytes, 112, processedData.name2Bytes, 0, 30);
        processedData.name2 = Encoding.UTF8.GetString(processedData.name2Bytes, 0, Math.Min((int)id2Length, 30));

        processedData.name3Bytes = new byte[HEADER_SIZE];
        Buffer.BlockCopy(bytes, 142, processedData.name3Bytes, 0, HEADER_SIZE);
        // name3 is capped the same way, with HEADER_SIZE as the field width.
        processedData.name3 = Encoding.UTF8.GetString(processedData.name3Bytes, 0, Math.Min((int)id3Length, (int)HEADER_SIZE));
    }
}
