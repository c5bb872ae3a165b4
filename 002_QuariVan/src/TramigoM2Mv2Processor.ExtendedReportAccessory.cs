/*
 * Decodes one extended accessory report from a raw byte array into dest.ContentObject. The
 * identifier, timestamp and signal byte are written for every report, then accessoryNumber selects
 * which fixed byte offsets are read and which fields are set; numbers other than 1 to 6 set only
 * those shared fields. Multi-byte values are read with BitConverter, so they follow the platform's
 * byte order, and several cases also store the raw bytes as hex next to the decoded value. The
 * buffer must be long enough for the chosen case, since the copies and indexing throw when an
 * offset runs past its end.
 */
using System;
using System.Dynamic;
using System.Text;

namespace QuariVan;

public partial class TramigoM2Mv2Processor : TramigoProcessor
{
    /// <summary>
    /// Returns nothing; results reach the caller only through dest.ContentObject, and fields that
    /// the chosen case does not assign are left untouched.
    /// </summary>
    public static void processExtendedReportAccessory(byte[] bytes, TramigoProcessedData dest, byte accessoryNumber,
        ulong accessoryId)
    {
        // GetBytes yields the eight bytes of the 64-bit identifier in platform order, and case 3
        // reuses this array to build a numeric identifier.
        var fullAccessoryid = BitConverter.GetBytes(accessoryId);
        var hexFullAccessoryid = Helper.BytesToHex(fullAccessoryid);
        // The last four characters of the hex text are dropped before it is stored.
        hexFullAccessoryid = hexFullAccessoryid.Substring(0, hexFullAccessoryid.Length - 4);
        var timebytes = new byte[4];
        // Byte 0 is not read here; bytes 1 to 4 form the unsigned 32-bit timestamp.
        Array.Copy(bytes, 1, timebytes, 0, 4);
        var timestamp = BitConverter.ToUInt32(timebytes, 0);
        var rssirssi = bytes[5];


        // These shared fields are set before the switch, so a case may overwrite them, as case 3
        // does with AccessoryIdHex.
        dest.ContentObject.AccessoryNumber = accessoryNumber;
        dest.ContentObject.AccessoryIdHex = hexFullAccessoryid;
        dest.ContentObject.AccessoryTimestamp = timestamp;
        dest.ContentObject.AccessoryRssi = Helper.byteToSignedInt(rssirssi);
        switch (accessoryNumber)
        {
            case 1:
            {
                var accDataAnalog = new byte[2];
                // Bytes 26 and 27 form an unsigned analog reading.
                Buffer.BlockCopy(bytes, 26, accDataAnalog, 0, 2);
                ushort analogNumber = BitConverter.ToUInt16(accDataAnalog, 0);
                dest.ContentObject.AnalogData = analogNumber;

                // Integer arithmetic scales byte 28 against 36, truncating: a raw 36 gives 100, 18
                // gives 50, and 20 gives 55 because 2000 / 36 is 55.5.
                var batRatio = (byte)(bytes[28] * 100 / 36);
                dest.ContentObject.AccessoryBattery = batRatio;
                break;
            }
            case 2:
            {
                var val13 = new byte[2];
                Buffer.BlockCopy(bytes, 26, val13, 0, 2);
                // The reading is signed, so negative temperatures survive; dividing as decimal and
                // rounding keeps one decimal place.
                decimal temperature = Math.Round(BitConverter.ToInt16(val13) / new decimal(MAX_SPLIT_RETRY), 1);

                var val15 = new byte[2];
                Buffer.BlockCopy(bytes, 28, val15, 0, 2);
                // Humidity uses the same signed read, divisor and rounding as temperature, from
                // bytes 28 and 29.
                decimal humidity = Math.Round(BitConverter.ToInt16(val15) / new decimal(MAX_SPLIT_RETRY), 1);

                //Battery
                var bat = bytes[30];
                var state = bytes[31];

                dest.ContentObject.Temperature = temperature;
                dest.ContentObject.Humidity = humidity;
                dest.ContentObject.SensorBattery = bat;
                dest.ContentObject.SensorBitState = state;
                break;
            }
            case 3:
            {
                var ioState = bytes[9];

                var mcuTemp = new byte[2];
                Buffer.BlockCopy(bytes, 13, mcuTemp, 0, 2);
                // The signed 16-bit value from bytes 13 and 14 is widened to int without scaling.
                int mcuTemperature = BitConverter.ToInt16(mcuTemp, 0);

                var odou = new byte[4];
                // The odometer starts at offset HEADER_SIZE and spans four bytes as an unsigned
                // value.
                Buffer.BlockCopy(bytes, HEADER_SIZE, odou, 0, 4);
                var odometer = BitConverter.ToUInt32(odou, 0);

                var tag = bytes[27];
                var tag2 = bytes[28];

                var bleName = new byte[7];
                // Bytes 20 to 26 are kept only as hex and replace the identifier hex set before
                // the switch.
                Buffer.BlockCopy(bytes, 20, bleName, 0, 7);

                // Only the first two bytes of each array are read by ToUInt16. first therefore
                // comes from identifier bytes 0 and 1, and second from identifier bytes 4 and 5.
                // The other bytes in these arrays have no effect.
                byte[] vv2 = { fullAccessoryid[0], fullAccessoryid[1], fullAccessoryid[2], fullAccessoryid[3] };
                byte[] vvi2 = { fullAccessoryid[4], fullAccessoryid[5], fullAccessoryid[6], fullAccessoryid[7] };
                var first = BitConverter.ToUInt16(vv2, 0);
                var second = BitConverter.ToUInt16(vvi2, 0);
                // The two 16-bit parts are joined in decimal, first in the billions: first 12 and
                // second 345 give 12000000345; the cast to ulong keeps the product from
                // overflowing.
                var third = (ulong)first * 1000000000 + second;

                dest.ContentObject.IoState = ioState;
                dest.ContentObject.McuTemperature = mcuTemperature;
                dest.ContentObject.Odometer = odometer;
                dest.ContentObject.HardwareId = tag;
                dest.ContentObject.BleFwVersion = tag2;
                dest.ContentObject.AccessoryIdHex = Helper.BytesToHex(bleName);
                dest.ContentObject.AccessoryId = third;

                // The raw bytes are stored as hex next to each decoded value.
                dest.ContentObject.McuTemperatureBytes = Helper.BytesToHex(mcuTemp);
                dest.ContentObject.OdometerBytes = Helper.BytesToHex(odou);
                break;
            }
            case 4:
            {
                var ioState = bytes[9];

                var mcuTemp = new byte[2];
                Buffer.BlockCopy(bytes, 13, mcuTemp, 0, 2);
                int mcuTemperature = BitConverter.ToInt16(mcuTemp, 0);

                var odou = new byte[4];
                Buffer.BlockCopy(bytes, HEADER_SIZE, odou, 0, 4);
                var odometer = BitConverter.ToUInt32(odou, 0);

                var name = new byte[5];
                // Bytes 26 to 30 are kept only as hex and are not decoded.
                Buffer.BlockCopy(bytes, 26, name, 0, 5);

                // Byte 31 is stored as a single unscaled byte, unlike the 16-bit battery value of
                // cases 5 and 6.
                var sensorBattery = bytes[31];

                dest.ContentObject.IoState = ioState;
                dest.ContentObject.McuTemperature = mcuTemperature;
                dest.ContentObject.Odometer = odometer;
                dest.ContentObject.SensorBattery = sensorBattery;

                dest.ContentObject.McuTemperatureBytes = Helper.BytesToHex(mcuTemp);
                dest.ContentObject.OdometerBytes = Helper.BytesToHex(odou);
                dest.ContentObject.AccessoryNameBytes = Helper.BytesToHex(name);
                break;
            }

            case 5:
            {
                var ioState = bytes[9];

                var mcuTemp = new byte[2];
                Buffer.BlockCopy(bytes, 13, mcuTemp, 0, 2);
                int mcuTemperature = BitConverter.ToInt16(mcuTemp, 0);

                var odou = new byte[4];
                Buffer.BlockCopy(bytes, HEADER_SIZE, odou, 0, 4);
                var odometer = BitConverter.ToUInt32(odou, 0);

                var sensorBatt = new byte[2];
                Buffer.BlockCopy(bytes, 22, sensorBatt, 0, 2);
                // Bytes 22 and 23 are read as an unsigned 16-bit battery value and stored in
                // SensorBatteryMv.
                var sensorBattery = BitConverter.ToUInt16(sensorBatt, 0);

                var tempo = new byte[2];
                Buffer.BlockCopy(bytes, 24, tempo, 0, 2);
                // Unlike case 2, this signed temperature is stored without division or rounding.
                var temperature = BitConverter.ToInt16(tempo, 0);

                dest.ContentObject.IoState = ioState;
                dest.ContentObject.McuTemperature = mcuTemperature;
                dest.ContentObject.Odometer = odometer;
                dest.ContentObject.SensorBatteryMv = sensorBattery;
                dest.ContentObject.Temperature = temperature;

                dest.ContentObject.McuTemperatureBytes = Helper.BytesToHex(mcuTemp);
                dest.ContentObject.OdometerBytes = Helper.BytesToHex(odou);
                dest.ContentObject.SensorBatteryBytes = Helper.BytesToHex(sensorBatt);
                dest.ContentObject.TemperatureBytes = Helper.BytesToHex(tempo);

                break;
            }
            case 6:
            {
                // Case 6 reads the same offsets as case 5 except that no temperature is taken from
                // bytes 24 and 25.
                var ioState = bytes[9];

                var mcuTemp = new byte[2];
                Buffer.BlockCopy(bytes, 13, mcuTemp, 0, 2);
                int mcuTemperature = BitConverter.ToInt16(mcuTemp, 0);

                var odou = new byte[4];
                Buffer.BlockCopy(bytes, HEADER_SIZE, odou, 0, 4);
                var odometer = BitConverter.ToUInt32(odou, 0);

                var sensorBatt = new byte[2];
                Buffer.BlockCopy(bytes, 22, sensorBatt, 0, 2);
                var sensorBattery = BitConverter.ToUInt16(sensorBatt, 0);

                dest.ContentObject.IoState = ioState;
                dest.ContentObject.McuTemperature = mcuTemperature;
                dest.ContentObject.Odometer = odometer;
                dest.ContentObject.SensorBatteryMv = sensorBattery;

                dest.ContentObject.McuTemperatureBytes = Helper.BytesToHex(mcuTemp);
                dest.ContentObject.OdometerBytes = Helper.BytesToHex(odou);
                dest.ContentObject.SensorBatteryBytes = Helper.BytesToHex(sensorBatt);
                break;
            }
        }
    }
}
