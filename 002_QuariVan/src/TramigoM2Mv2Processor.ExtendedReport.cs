using System;
using System.Runtime.CompilerServices;

namespace QuariVan
{
    public partial class TramigoM2Mv2Processor : TramigoProcessor
    {
        /*
     * extended report format
     *
     * 00    : hardware type
     * 01-02 : altitude - signed int
     * 03    : GPS antenna connected, unsigned 8 bit integer
     * 04    : satellites in fix, unsigned 8 bit integer
     * 05    : satellites in track, unsigned 8 bit integer
     * 06    : PDOP, unsigned 8 bit integer
     * 07    : HDOP, unsigned 8 bit integer
     * 08    : VDOP, unsigned 8 bit integer
     * 09    : IO status
     * 10    : acc x, unsigned 8 bit integer
     * 11    : acc y, unsigned 8 bit integer
     * 12    : acc z, unsigned 8 bit integer
     * 13-14 : MCU temperature, signed int, 0.1 degree units
     * odometer, unsigned 32 bit integer
     * 19    : accessory number
     * 20-25 : accessory data
     *
     * IO status (8 bit):
     * bit 0 - input 1 - on/off (1/0)
     * bit 1 - input 2 - on/off (1/0)
     * bit 2 - input 3 - on/off (1/0)
     * bit 3 - input 4 - on/off (1/0)
     * bit 4 - output 1 - on/off (1/0)
     * bit 5 - output 2 - on/off (1/0)
     */
        public static void processExtendedReport(byte[] bytes, TramigoProcessedData dest)
        {
            var hardwareType = bytes[0];
            // handle index 1,2 separately on 16bitInt
            var altitude = (int)BitConverter.ToInt16(bytes, 1);
            dest.ContentObject.Altitude = altitude;

            var gpsAntennaState = (int)bytes[3];
            dest.ContentObject.GpsAntennaState = (int)bytes[3];

            var satellitesInFix = (int)bytes[4];
            dest.ContentObject.SatellitesInFix = (int)bytes[4];

            var satelliteInTrack = (int)bytes[5];
            dest.ContentObject.SatellitesInTrack = (int)bytes[5];

            var pdop = (int)bytes[6];
            dest.ContentObject.Pdop = (int)bytes[6];

            var hdop = (int)bytes[7];
            dest.ContentObject.Hdop = (int)bytes[7];

            var vdop = (int)bytes[8];
            dest.ContentObject.Vdop = (int)bytes[8];

            var ioStates = (int)bytes[9];
            dest.ContentObject.IoStates = (int)bytes[9];

            dest.ContentObject.IoInput1 = (byte)(bytes[9] & 0x01); // input 1 is bit 0
            dest.ContentObject.IoInput2 = (byte)((bytes[9] >> 1) & 0x01); // input 2 is bit 1
            dest.ContentObject.IoInput3 = (byte)((bytes[9] >> 2) & 0x01); // input 3 is bit 2
            dest.ContentObject.IoInput4 = (byte)((bytes[9] >> 3) & 0x01); // input 4 is bit 3

            dest.ContentObject.IoOutput1 = (byte)((bytes[9] >> 4) & 0x01); // output 1 is bit 4
            dest.ContentObject.IoOutput2 = (byte)((bytes[9] >> 5) & 0x01); // output 2 is bit 5

            var accx = (int)bytes[10];
            dest.ContentObject.AccX = (int)bytes[10];

            var accy = (int)bytes[11];
            dest.ContentObject.AccY = (int)bytes[11];

            var accz = (int)bytes[12];
            dest.ContentObject.AccZ = (int)bytes[12];

            var mcu_temp = Math.Round(BitConverter.ToInt16(bytes, 13) * 0.1, 2);
            dest.ContentObject.MCUTemperature = Math.Round(BitConverter.ToInt16(bytes, 13) * 0.1, 2);

            var odometerData = (uint)BitConverter.ToUInt32(bytes, HEADER_SIZE);
            dest.ContentObject.odometerData = (uint)BitConverter.ToUInt32(bytes, HEADER_SIZE);

            // accessory number and data are only handled when the report carries them (indexes 19-25)
            if (bytes.Length >= 26)
            {
                var accessoryNumber = bytes[19]; // accessory number is at index 19
                ulong accessoryData = 0; // accessory data is 6 bytes (48 bits), little endian
                for (int i = 0; i < 6; i++)
                {
                    accessoryData |= (ulong)bytes[20 + i] << (8 * i);
                }

                if (Helper.IsValidAccessoryNumber(accessoryNumber) && accessoryData > 0)
                {
                    processExtendedReportAccessory(bytes, dest, accessoryNumber, accessoryData);
                }
            }

            if (dest.ContentObject != null && dest.HasProperty<int>("Type") && dest.ContentObject.Type == 22)
            {
                processExtendedReportInput(bytes, dest);
                return;
            }

            if (!dest.HasProperty("Type"))
            {
                dest.ContentObject.Type = 0;
            }

            string fmt = "Altitude: {0}, GPS Antenna: {1}, Satellite Fix: {2}, Satellite In Track: {3}, PDOP: {4}, HDOP: {5}, VDOP: {6}, IO States: {7}, Acc: {8},{9},{10}";
            dest.ContentObject.Info_Details = string.Format(fmt, altitude, gpsAntennaState, satellitesInFix, satelliteInTrack, pdop, hdop, vdop, ioStates, accx, accy, accz);
        }
    }
}
