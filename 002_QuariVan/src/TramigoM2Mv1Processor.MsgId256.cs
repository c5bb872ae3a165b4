/*
 * Decodes one fixed-layout binary record into the dynamic content object of a
 * TramigoProcessedData. Each field is read at a fixed byte offset with BitConverter, in the
 * machine's byte order, and stored under a named property.
 */
using System;

namespace QuariVan
{
    public partial class TramigoM2Mv1Processor : TramigoProcessor
    {
        private static void processMsgId256(byte[] bytes, TramigoProcessedData dest)
        {
            // The input must hold at least 64 bytes from index 0, since the last read covers bytes
            // 60 to 63; a shorter array makes BitConverter throw after earlier properties are
            // already set.
            dynamic fields = dest.ContentObject;
            fields.Type = MSG_ID_256;
            fields.reportTrigger = BitConverter.ToUInt16(bytes, 0);
            fields.stateFlags = BitConverter.ToUInt16(bytes, 2);

            // The signed raw value is scaled by 1e-7, then rounded to six places: 123456789 gives
            // 12.3456789, stored as 12.345679.
            double latitude = Math.Round(BitConverter.ToInt32(bytes, 4) * 1e-07, 6);
            fields.latitude = latitude;
            double longitude = Math.Round(BitConverter.ToInt32(bytes, 8) * 1e-07, 6);
            fields.longitude = longitude;

            fields.altitude = BitConverter.ToUInt16(bytes, 12);
            fields.satelliteFix = BitConverter.ToUInt16(bytes, 14);
            fields.satelliteTrack = BitConverter.ToUInt16(bytes, 16);
            fields.gpsAntennaState = BitConverter.ToUInt16(bytes, 18);
            fields.speed = BitConverter.ToUInt16(bytes, 20);
            // Multiplies the raw speed by 0.1 and then by 3600: raw 25 gives 2.5 times 3600, which
            // is 9000.
            fields.speedMetersPerHours = Math.Round(fields.speed * 0.1 * 3600, 2);
            fields.direction = BitConverter.ToUInt16(bytes, 22);
            fields.distance = BitConverter.ToUInt32(bytes, 24);
            fields.batteryVoltage = BitConverter.ToUInt16(bytes, 28);
            fields.batteryChargerStatus = BitConverter.ToUInt16(bytes, 30);
            fields.fixTimestamp = BitConverter.ToUInt32(bytes, 32);
            fields.statusFlags = BitConverter.ToUInt16(bytes, 36);
            fields.gsmMcc = BitConverter.ToUInt16(bytes, 38);
            fields.gsmMnc = BitConverter.ToUInt16(bytes, 40);
            fields.gsmLac = BitConverter.ToUInt16(bytes, 42);
            fields.gsmCid = BitConverter.ToUInt16(bytes, 44);
            fields.gsmNetworkStatus = BitConverter.ToUInt16(bytes, 46);
            fields.gsmModuleTemp = BitConverter.ToUInt16(bytes, 48);
            fields.maxSpeed = BitConverter.ToUInt16(bytes, 50);
            fields.minSpeed = BitConverter.ToUInt16(bytes, 52);
            fields.reserved = BitConverter.ToUInt16(bytes, 54);
            fields.tldRefId = BitConverter.ToUInt16(bytes, 56);
            fields.bearingRef = BitConverter.ToUInt16(bytes, 58);
            fields.distanceRef = BitConverter.ToUInt32(bytes, 60);
        }
    }
}
