using System;
using NodaTime;

namespace QuariVan
{
    public partial class FCTTMProcessor : TMProcessor
    {
        private void decodeBleEnvSensorAccessoryData(byte[] data, dynamic d)
        {
            // 11 bytes are needed: a 6-byte ID, a state/battery byte, then 2 bytes each for
            // temperature and humidity.
            if (data.Length < 11)
                return;
            // decode accessory ID, first 6 bytes are accessory ID / MAC address
            byte[] bById = new byte[6];
            Buffer.BlockCopy(data, 0, bById, 0, 6);
            d.AccessoryIdHex = Helper.BytesToHex(bById);
            // BYTE 6
            // bits 7-6 sensor state
            d.SensorBitState = (byte)((data[6] >> 6) & 0x03);
            // bits 5-0 sensor battery percentage
            d.SensorBattery = (byte)(data[6] & 0x3F);
            // BYTE 7-8 temperature in decimals and one digit
            // decimal 250 = 25.0°C
            short iTemperature = BitConverter.ToInt16(new byte[] { data[7], data[8] }, 0);
            // BYTE 9-10 humidity in decimals and one digit
            // decimal 600 = 60.0%
            short iHumidity = BitConverter.ToInt16(new byte[] { data[9], data[10] }, 0);
            // Decimal division keeps tenths exact, so -55 gives -5.5.
            d.Temperature = Math.Round((((decimal)iTemperature) / 10), 1);
            d.Humidity = Math.Round((((decimal)iHumidity) / 10), 1);
        }

        /// <summary>
        /// Only bytes 0-6 are decoded, so gen2's longer serial appears only in AccessoryIdHex.
        /// </summary>
        private void decodeBlePelvotraTrackerAccessoryData(byte[] data, dynamic d)
        {
            // (gen1) advertisementData 7 bytes
                // ID: 0xFE
                // Service UUID: 0x03
                // Service data 3 bytes (mac LSB) 
                // service device 1 byte 
                // service ssn 3 bytes (serial LSB), total: 11 bytes

            // (gen2) advertisementData 11 bytes 
                // ID: 0xF1
                // Service UUID: 0x03
                // Service data 3 bytes (mac LSB)
                // service device 1 byte
                // service ssn 4 bytes (serial LSB), total: 13 bytes
            if (data.Length < 7)
                return;
            // decode accessory ID
            d.AccessoryIdHex = Helper.BytesToHex(data);

            // The three MAC bytes are padded with a zero high byte so they can be read as a uint
            // in BitConverter's host byte order.
            uint iMacLsb = BitConverter.ToUInt32(new byte[] { data[0], data[1], data[2], 0x00 }, 0);
            byte[] bSerialLsb = new byte[4];
            Buffer.BlockCopy(data, 3, bSerialLsb, 0, 4);
            uint iSerialLsb = BitConverter.ToUInt32(bSerialLsb, 0);

            // The cast to ulong keeps the multiply from overflowing uint. Serial 5 and MAC LSB 123
            // give 5000123.
            d.AccessoryId = ((ulong)iSerialLsb) * 1000000 + iMacLsb;

        }
        private void parseTimestamp(byte[] bTimestamp, dynamic d)
        {
            // decode timestamp
            uint iTimestamp = BitConverter.ToUInt32(bTimestamp);

            // Bit 31 selects the year by parity: clear means the most recent even year, set means
            // the most recent odd year. In 2025, a clear bit gives 2024 and a set bit gives 2025,
            // so a report is read as from this year or last year.
            bool bIsTimestampCentury = (((iTimestamp >> 31) % 2) == 0);
            int iYearOfThisCentury = DateTime.UtcNow.Year % 2 == 0 ? DateTime.UtcNow.Year : (DateTime.UtcNow.Year - 1);
            int iFullTimestampYear = (
                ( bIsTimestampCentury  && (iYearOfThisCentury ==  DateTime.UtcNow.Year) ) ? DateTime.UtcNow.Year :
                ( bIsTimestampCentury  && (iYearOfThisCentury != DateTime.UtcNow.Year) ) ? DateTime.UtcNow.Year - 1 :
                ( !bIsTimestampCentury && (iYearOfThisCentury ==  DateTime.UtcNow.Year) ) ? DateTime.UtcNow.Year - 1 :
                DateTime.UtcNow.Year
            );

            // Bits 30-6 hold 25 bits of seconds, up to 33,554,431, which is more than one year of
            // seconds and is counted within the resolved year.
            uint iTimeStampSeconds = (uint)((iTimestamp >> 6) & 0x1FFFFFF);
            uint iSpeedLsb = (uint)((iTimestamp >> 5) & 0x01); // 0.0: speed not available, 1.0:1.0 km/h
            uint iHeadingLsb = (uint)((iTimestamp >> 2) & 0x07); // x-axis US reg, invalid 0, 6 is North
            uint iTimestampFlag = (uint)(iTimestamp & 0x03);

            // Bit 1 of the flag is time valid and bit 0 is fix valid.
            bool bIsTimeValid = ((iTimestampFlag & 0x02) == 0x02);
            bool bIsFixValid = ((iTimestampFlag & 0x01) == 0x01);
            d.Year = iFullTimestampYear;
            d.Seconds = iTimeStampSeconds;
            d.SpeedLsb = iSpeedLsb;
            d.HeadingLsb = iHeadingLsb;
            d.TimestampFlag = iTimestampFlag;
            d.IsTimeValid = bIsTimeValid;
            d.IsFixValid = bIsFixValid;
        }
        private void parseLatitude(byte[] bLatitude, dynamic d)
        {
            // decode Latitude
            // latitude between 90.000000 and -90.000000
            uint ilatitude = BitConverter.ToUInt32(bLatitude);

            // The sign is bit 31 (0x1000000 << 7), and bits 30-7 hold 24 bits of magnitude. A
            // negative payload is negated as two's complement within 24 bits, so payload 0xFFFFFF
            // gives 1, or -0.00001 degrees.
            bool bPositive = (((ilatitude >> 7) & 0x1000000) == 0);
            uint iPayloadLatitude = (((ilatitude >> 7) & 0xFFFFFF));
            iPayloadLatitude = bPositive ? iPayloadLatitude : ((~iPayloadLatitude + 1) & 0xFFFFFF); // if positive: 0 else ones complement of iPayloadLatitude + 1
            double latitude = ((double)iPayloadLatitude / (double)100000);
            latitude = bPositive ? latitude : (latitude * -1);
            d.Latitude = latitude;
        }
        private void parseLongitude(byte[] bLongitude, dynamic d)
        {
            // decode Longitude
            // longitude between -179.999999 and 179.999999
            uint ilongitude = BitConverter.ToUInt32(bLongitude);
            bool bPositive = (((ilongitude >> 31) & 0x01) == 0);
            // Bits 30-6 hold 25 bits of magnitude and the sign is bit 31, negated the same way as
            // latitude but masked to 25 bits.
            uint iPayloadLongitude = (((ilongitude >> 6) & 0x1FFFFFF));
            iPayloadLongitude = bPositive ? iPayloadLongitude : ((~iPayloadLongitude + 1) & 0x1FFFFFF); // if positive: 0 else ones complement of iPayloadLongitude + 1
            double longitude = ((double)iPayloadLongitude / (double)100000);
            longitude = bPositive ? longitude : (longitude * -1);
            d.Longitude = longitude;
        }
    }
}
