/*
 * Parses a type-1000 message by running the type-256 parse on the same buffer, then reading a
 * driver ID, three sensor records and an analog value from fixed offsets 64 to 103.
 */
using System;

namespace QuariVan
{
    // Class that holds all regarding parsing of Tramigo data.
    public partial class TramigoM2Mv1Processor : TramigoProcessor
    {
        static void processMsgId1000(byte[] bytes, TramigoProcessedData dest)
        {
            // Runs first, so the Type assignment below replaces any type it set.
            processMsgId256(bytes, dest);

            dest.ContentObject.Type = MSG_ID_1000;
            dest.ContentObject.driverIdBytes = new byte[7];
            // The driver ID is 7 bytes followed by a one-byte checksum, spanning 64 to 71.
            Buffer.BlockCopy(bytes, 64, dest.ContentObject.driverIdBytes, 0, 7);
            dest.ContentObject.driverIdChecksum = bytes[71];
            dest.ContentObject.sensor1IdBytes = new byte[7];
            // Each sensor record is 10 bytes: a 7-byte ID, a checksum and a 2-byte value. Sensor 1
            // spans 72 to 81, sensor 2 spans 82 to 91 and sensor 3 spans 92 to 101.
            Buffer.BlockCopy(bytes, 72, dest.ContentObject.sensor1IdBytes, 0, 7);
            dest.ContentObject.sensor1IdChecksum = bytes[79];
            dest.ContentObject.sensor1Value = BitConverter.ToUInt16(bytes, 80);
            dest.ContentObject.sensor2IdBytes = new byte[7];
            Buffer.BlockCopy(bytes, 82, dest.ContentObject.sensor2IdBytes, 0, 7);
            dest.ContentObject.sensor2IdChecksum = bytes[89];
            dest.ContentObject.sensor2Value = BitConverter.ToUInt16(bytes, 90);
            dest.ContentObject.sensor3IdBytes = new byte[7];
            Buffer.BlockCopy(bytes, 92, dest.ContentObject.sensor3IdBytes, 0, 7);
            dest.ContentObject.sensor3IdChecksum = bytes[99];
            dest.ContentObject.sensor3Value = BitConverter.ToUInt16(bytes, 100);
            // Reads bytes 102 and 103, so the buffer must hold at least 104 bytes or an exception
            // is thrown.
            dest.ContentObject.analogData = BitConverter.ToUInt16(bytes, 102);
        }
    }
}
