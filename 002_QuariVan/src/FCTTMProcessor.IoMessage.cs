/*
 * Decodes a 13-byte IO message into a dynamic object and stores it on the destination's
 * ContentObject. Byte 0 gives the type, and bytes 1–4, 5–8 and 9–12 go through the shared
 * timestamp, latitude and longitude parsers. Low bits of those same words are then reused as IO
 * state and pin flags.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using NLog;
using System.Collections.Concurrent;
using static System.Net.Mime.MediaTypeNames;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Xml.Linq;

namespace QuariVan 
{
    public partial class FCTTMProcessor : TMProcessor {

        private void processIoMessage(byte[] message, FCTProcessedData dest)
        {
            dynamic data = new System.Dynamic.ExpandoObject();

            byte _Priority = getType(message, 0);
            data.Type = _Priority;

            byte[] timestampBytes = new byte[4];
            Buffer.BlockCopy(message, 1, timestampBytes, 0, 4);
            parseTimestamp(timestampBytes, data);

            uint t = BitConverter.ToUInt32(timestampBytes);
            // Bits 2–5 of the timestamp word, as read by BitConverter, give a 4-bit value from 0
            // to 15.
            byte segmentType = (byte)((t >> 2) & 0b1111);
            
            data.ChangedIo = segmentType;

            // The dictionary view lets keys be deleted; Remove just returns false if the key is
            // absent.
            var io = (IDictionary<string, object>)data;
            io.Remove("SpeedLsb");
            io.Remove("HeadingLsb");

            byte[] latitudeBytes = new byte[4];
            Buffer.BlockCopy(message, 5, latitudeBytes, 0, 4);
            parseLatitude(latitudeBytes, data);

            uint latitude = BitConverter.ToUInt32(latitudeBytes);
            uint checknum = latitude & 0b1111;
            data.IoState1 = checknum;

            string hex = latitude.ToString("X");
            // Masks bits 4–6 of the latitude word, and the shift brings them to 0–7.
            byte lat31_1_4bits = (byte)((latitude & 0b1110000));
            lat31_1_4bits >>= 4;

            byte[] longitudeBytes = new byte[4];
            Buffer.BlockCopy(message, 9, longitudeBytes, 0, 4);
            parseLongitude(longitudeBytes, data);

            uint longitude = BitConverter.ToUInt32(longitudeBytes);

            uint idState2 = (longitude & 0b1111);
            data.IoState2 = idState2;

            //Conversion from int to 2 bytes
            short value2 = 0;
            // The latitude nibble becomes the high nibble. For example, 0b1010 and longitude
            // 0b0011 give 0xA3 (163).
            value2 |= (short)(checknum << 4);
            value2 |= (short)(idState2);

            data.IoState = value2;
            
            data.ExtraIoState = lat31_1_4bits;

            // With 0xA3, pins 1, 2, 6 and 8 are true. Pins 1–4 come from longitude and pins 5–8
            // from latitude.
            data.IoPin1 = (value2 & 1) > 0;
            data.IoPin2 = (value2 & 0b10) > 0;
            data.IoPin3 = (value2 & 0b100) > 0;
            data.IoPin4 = (value2 & 0b1000) > 0;
            data.IoPin5 = (value2 & 0b10000) > 0;
            data.IoPin6 = (value2 & 0b100000) > 0;
            data.IoPin7 = (value2 & 0b1000000) > 0;
            data.IoPin8 = (value2 & 0b10000000) > 0;

            // This is latitude bit 4.
            data.IoPin9 = (lat31_1_4bits & 1) > 0;

            // SOS is reported only when ChangedIo is 2 and pin 2 is set.
            data.IsSosPressed = segmentType == 2 && (value2 & 2) > 0;
            dest.ContentObject = data;
        }
    }
}
