/*
 * Decodes status and G-sensor telemetry messages into dynamic objects set on the result's
 * ContentObject. Both read a type byte at offset 0 and hand the 4-byte fields at offsets 1, 5 and
 * 9 to the shared timestamp, latitude and longitude parsers. They then reread those same words as
 * integers to pull out extra low-bit flags.
 */
using System;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;


namespace QuariVan
{
    public partial class FCTTMProcessor : TMProcessor
    {
        /// <summary>
        /// Needs at least 14 bytes; a shorter array makes BlockCopy or the byte-13 read throw.
        /// </summary>
        private void processStatusMessage(byte[] message, FCTProcessedData dest)
        {
            dynamic messageObject = new System.Dynamic.ExpandoObject();
            byte messageType = this.getType(message, 0);
            messageObject.Type = messageType;

            byte[] timestampByte = new byte[4];
            Buffer.BlockCopy(message, 1, timestampByte, 0, 4);

            this.parseTimestamp(timestampByte, messageObject);

            // BitConverter uses the machine's byte order, so on little-endian hosts these low bits
            // come from message[1].
            uint num = BitConverter.ToUInt32(timestampByte);

            byte gsmMsb = (byte)((num >> 2) & 15);
            byte gpsFix = (byte)(num & 3);

            messageObject.GsmMsb = gsmMsb;
            messageObject.GpsFixStateFlag = gpsFix;

            byte[] latitudeByte = new byte[4];
            Buffer.BlockCopy(message, 5, latitudeByte, 0, 4);

            this.parseLatitude(latitudeByte, messageObject);

            uint num2 = BitConverter.ToUInt32(latitudeByte);
            // Bits 4-6 give the low part of the GSM value and bits 0-3 the high part of the GPS
            // value.
            byte gsmLsb = (byte)((num2 >> 4) & 7);
            byte gpsMsb = (byte)(num2 & 15);

            messageObject.GsmLsb = gsmLsb;
            messageObject.GpsMsb = gpsMsb;

            byte[] longitudeByte = new byte[4];
            Buffer.BlockCopy(message, 9, longitudeByte, 0, 4);

            this.parseLongitude(longitudeByte, messageObject);

            uint num3 = BitConverter.ToUInt32(longitudeByte);

            byte gpsLsb = (byte)((num3 >> 3) & 7);

            messageObject.GpsLsb = gpsLsb;

            byte num4 = message[13];
            // Only the low 7 bits are kept, and the masked result is stored as an int.
            messageObject.Battery = num4 & 0x7F;

            // GSM is the 4-bit high part shifted above the 3-bit low part: high 5 and low 2 give
            // 5*8+2 = 42. The largest result is 127, so it fits in a byte.
            byte num5 = gsmMsb;
            num5 <<= 3;
            num5 += gsmLsb;

            byte num6 = gpsMsb;
            num6 <<= 3;
            num6 += gpsLsb;

            // Concatenated Bytes
            messageObject.Gsm = num5;
            messageObject.Gps = num6;

            dest.ContentObject = messageObject;
        }

        /// <summary>
        /// Uses the same layout as the status message but needs only 13 bytes and keeps no extra
        /// bits from the coordinate words.
        /// </summary>
        private void processGsensorMessage(byte[] message, FCTProcessedData dest)
        {
            dynamic messageObject = new System.Dynamic.ExpandoObject();
            byte messageType = this.getType(message, 0);
            messageObject.Type = messageType;

            byte[] timestampByte = new byte[4];
            Buffer.BlockCopy(message, 1, timestampByte, 0, 4);

            this.parseTimestamp(timestampByte, messageObject);

            uint num = BitConverter.ToUInt32(timestampByte);

            byte eventFlag = (byte)((num >> 2) & 7);    // Left 3 bits
            byte gpsFix = (byte)(num & 3);              // Right 2 bits
            
            messageObject.Event = eventFlag;
            messageObject.GpsFixStateFlag = gpsFix;

            byte[] latitudeByte = new byte[4];
            Buffer.BlockCopy(message, 5, latitudeByte, 0, 4);

            this.parseLatitude(latitudeByte, messageObject);

            byte[] longitudeByte = new byte[4];
            Buffer.BlockCopy(message, 9, longitudeByte, 0, 4);

            this.parseLongitude(longitudeByte, messageObject);

            dest.ContentObject = messageObject;
        }
    }
}
