/*
 * Decodes one fixed-layout binary driving-report record into a dynamic object and attaches it to
 * the processed-data holder. The record is read from dest.Content at fixed offsets from 0 through
 * 76, so the content must hold at least 77 bytes. For each field, the raw byte slice is stored
 * first, then a decoded number, string or time. Fields are parsed strictly in record order. The
 * finished object is assigned to dest.ContentObject only at the very end.
 */
using Newtonsoft.Json;
using System.Dynamic;

namespace QuariVan
{
    public partial class ElraTraProcessor : TMProcessor
    {
        /// <summary>
        /// Builds an ExpandoObject whose property names become the report's field names; the
        /// dynamic typing lets fields be added one by one without a fixed class. If the content is
        /// shorter than a field's offset plus length, BlockCopy throws ArgumentException, and the
        /// single-byte reads throw IndexOutOfRangeException, before anything is attached to dest.
        /// </summary>
        private static void processDrivingReport(byte[] data, ElraTraProcessedData dest)
        {
            var content = dest.Content;
            dynamic destContent = new ExpandoObject();
            // Every multi-byte number in the record is big-endian: bytes are copied, the slice is
            // stored, then it is reversed in place so BitConverter, on a little-endian host, reads
            // the value the right way round.
            byte[] journeyBytes = new byte[2];
            Buffer.BlockCopy(content, 0, journeyBytes, 0, 2);
            destContent.JourneyId = journeyBytes;
            // Example: bytes 0x01 0x02 become 0x02 0x01, which ToUInt16 reads as 0x0102 = 258.
            Array.Reverse(journeyBytes);
            destContent.JourneyIdInt = BitConverter.ToUInt16(journeyBytes, 0);

            // Each timestamp takes 6 bytes in BCD, one two-digit decimal number per byte, so the
            // hex text of the bytes is the same as their decimal digits.
            byte[] ignitionOnBytes = new byte[6];
            Buffer.BlockCopy(content, 2, ignitionOnBytes, 0, 6);
            destContent.IgnitionOnDateTime = ignitionOnBytes;
            destContent.IgnitionOnDateTimeBCD = Helper.BytesToHex(ignitionOnBytes);
            // The BCD text is parsed as a wall-clock time in China's time zone; the next step
            // turns that local time into UTC using the CHINA_TIMEZONE constant.
            destContent.ChinaIgnitionOnDateTimeObject = Helper.dateTimeBCDToDateTime(destContent.IgnitionOnDateTimeBCD);
            // Both the local and the UTC DateTime are kept, so consumers can choose either.
            destContent.UtcIgnitionOnDateTimeObject = Helper.ConvertLocalToUtc(destContent.ChinaIgnitionOnDateTimeObject, CHINA_TIMEZONE);

            byte[] ignitionOffBytes = new byte[6];
            Buffer.BlockCopy(content, 8, ignitionOffBytes, 0, 6);
            destContent.IgnitionOffDateTime = ignitionOffBytes;
            destContent.IgnitionOffDateTimeBCD = Helper.BytesToHex(ignitionOffBytes);
            destContent.ChinaIgnitionOffDateTimeObject = Helper.dateTimeBCDToDateTime(destContent.IgnitionOffDateTimeBCD);
            destContent.UtcIgnitionOffDateTimeObject = Helper.ConvertLocalToUtc(destContent.ChinaIgnitionOffDateTimeObject, CHINA_TIMEZONE);

            // The journey duration is two bytes at offset 14. It is read as signed Int16, so
            // decoded values range from -32768 to 32767, and then formatted as a
            // days/hours/minutes string.
            byte[] journeyTimeBytes = new byte[2];
            Buffer.BlockCopy(content, 14, journeyTimeBytes, 0, 2);
            destContent.JourneyTime = journeyTimeBytes;
            Array.Reverse(journeyTimeBytes);
            destContent.JourneyTimeInt = BitConverter.ToInt16(journeyTimeBytes, 0);
            destContent.JourneyTimeStr = Helper.secondsToDaysHoursMinutes(destContent.JourneyTimeInt);

            // Fuel and mileage counters are 4-byte signed Int32 values, read big-endian like the
            // 2-byte fields.
            byte[] fuelConsumptionBytes = new byte[4];
            Buffer.BlockCopy(content, 16, fuelConsumptionBytes, 0, 4);
            destContent.FuelConsumption = fuelConsumptionBytes;
            Array.Reverse(fuelConsumptionBytes);
            destContent.FuelConsumptionInt = BitConverter.ToInt32(fuelConsumptionBytes);           

            byte[] mileageBytes = new byte[4];
            Buffer.BlockCopy(content, 20, mileageBytes, 0, 4);
            destContent.Mileage = mileageBytes;
            Array.Reverse(mileageBytes);
            int mileageInt = BitConverter.ToInt32(mileageBytes);
            // A zero mileage is recorded as null rather than 0, so consumers can tell "no value"
            // from a real count. Note the property name is lower-case mileageInt, unlike the other
            // fields; serialised output keeps that exact key.
            if (mileageInt != 0)
            {
                destContent.mileageInt = mileageInt;
            }
            else
            {
                destContent.mileageInt = null;
            }
            
            // Single-byte fields need no byte-order handling and hold values from 0 to 255.
            byte highestSpeed = content[24];
            destContent.HighestSpeed = highestSpeed;

            // Peak engine RPM occupies offsets 25–26, between the single-byte speed at 24 and the
            // coolant temperature at 27.
            byte[] EngineHighestRpmBytes = new byte[2];
            Buffer.BlockCopy(content, 25, EngineHighestRpmBytes, 0, 2);
            destContent.EngineHighestRpm = EngineHighestRpmBytes;
            Array.Reverse(EngineHighestRpmBytes);
            destContent.EngineHighestRpmInt = BitConverter.ToInt16(EngineHighestRpmBytes);

            byte CoolantHighestTemp = content[27];
            destContent.CoolantHighestTemp = CoolantHighestTemp;

            byte rapidAccelerationTimes = content[28];
            destContent.RapidAccelerationTimes = rapidAccelerationTimes;
            byte rapidDecelerationTimes = content[29];
            destContent.RapidDecelerationTimes = rapidDecelerationTimes;


            // From offset 30, the speeding, high-, middle- and low-speed bands each repeat the
            // same 10-byte group: a 2-byte time, a 4-byte mileage and a 4-byte fuel counter. The
            // bands start at 30, 40, 50 and 60.
            byte[] speedingTimeBytes = new byte[2];
            Buffer.BlockCopy(content, 30, speedingTimeBytes, 0, 2);
            destContent.SpeedingTime = speedingTimeBytes;
            Array.Reverse(speedingTimeBytes);
            destContent.SpeedingTimeInt = BitConverter.ToInt16(speedingTimeBytes, 0);

            byte[] mileageWhenSpeedBytes = new byte[4];
            Buffer.BlockCopy(content, 32, mileageWhenSpeedBytes, 0, 4);
            destContent.MileageWhenSpeeding = mileageWhenSpeedBytes;
            Array.Reverse(mileageWhenSpeedBytes);
            destContent.MileageWhenSpeedingInt = BitConverter.ToInt32(mileageWhenSpeedBytes);


            byte[] fuelConsumptionWhenSpeeding = new byte[4];
            Buffer.BlockCopy(content, 36, fuelConsumptionWhenSpeeding, 0, 4);
            destContent.FuelConsumptionWhenSpeeding = fuelConsumptionWhenSpeeding;
            Array.Reverse(fuelConsumptionWhenSpeeding);
            destContent.FuelConsumptionWhenSpeedingInt = BitConverter.ToInt32(fuelConsumptionWhenSpeeding);


            // High-speed band: time at 40, mileage at 42, fuel at 46.
            byte[] highSpeedTimeBytes = new byte[2];
            Buffer.BlockCopy(content, 40, highSpeedTimeBytes, 0, 2);
            destContent.HighSpeedDrivingTime = highSpeedTimeBytes;
            Array.Reverse(highSpeedTimeBytes);
            destContent.HighSpeedDrivingTimeInt = BitConverter.ToInt16(highSpeedTimeBytes, 0);


            byte[] mileageHighSpeedBytes = new byte[4];
            Buffer.BlockCopy(content, 42, mileageHighSpeedBytes, 0, 4);
            destContent.MileageHighSpeedDriven = mileageHighSpeedBytes;
            Array.Reverse(mileageHighSpeedBytes);
            destContent.MileageHighSpeedDrivenInt = BitConverter.ToInt32(mileageHighSpeedBytes);


            byte[] fuelConsunptionHighSpeedBytes = new byte[4];
            Buffer.BlockCopy(content, 46, fuelConsunptionHighSpeedBytes, 0, 4);
            destContent.FuelConsumptionHighSpeedDriven = fuelConsunptionHighSpeedBytes;
            Array.Reverse(fuelConsunptionHighSpeedBytes);
            destContent.FuelConsumptionHighSpeedDrivenInt = BitConverter.ToInt32(fuelConsunptionHighSpeedBytes);


            // Middle-speed band: time at 50, mileage at 52, fuel at 56.
            byte[] middleSpeedTimeBytes = new byte[2];
            Buffer.BlockCopy(content, 50, middleSpeedTimeBytes, 0, 2);
            destContent.MiddleSpeedDrivingTime = middleSpeedTimeBytes;
            Array.Reverse(middleSpeedTimeBytes);
            destContent.MiddleSpeedDrivingTimeInt = BitConverter.ToInt16(middleSpeedTimeBytes);


            byte[] mileageMiddleSpeedBytes = new byte[4];
            Buffer.BlockCopy(content, 52, mileageMiddleSpeedBytes, 0, 4);
            destContent.MileageMiddleSpeedDriven = mileageMiddleSpeedBytes;
            Array.Reverse(mileageMiddleSpeedBytes);
            destContent.MileageMiddleSpeedDrivenInt = BitConverter.ToInt32(mileageMiddleSpeedBytes);


            byte[] fuelConsumptionMiddleSpeedBytes = new byte[4];
            Buffer.BlockCopy(content, 56, fuelConsumptionMiddleSpeedBytes, 0, 4);
            destContent.FuelConsumptionMiddleSpeedDriven = fuelConsumptionMiddleSpeedBytes;
            Array.Reverse(fuelConsumptionMiddleSpeedBytes);
            destContent.FuelConsumptionMiddleSpeedDrivenInt = BitConverter.ToInt32(fuelConsumptionMiddleSpeedBytes);


            // Low-speed band: time at 60, mileage at 62, fuel at 66.
            byte[] lowSpeedTimeBytes = new byte[2];
            Buffer.BlockCopy(content, 60, lowSpeedTimeBytes, 0, 2);
            destContent.LowSpeedDrivingTime = lowSpeedTimeBytes;
            Array.Reverse(lowSpeedTimeBytes);
            destContent.LowSpeedDrivingTimeInt = BitConverter.ToInt16(lowSpeedTimeBytes);


            byte[] mileageLowSpeedBytes = new byte[4];
            Buffer.BlockCopy(content, 62, mileageLowSpeedBytes, 0, 4);
            destContent.MileageLowSpeedDriven = mileageLowSpeedBytes;
            Array.Reverse(mileageLowSpeedBytes);
            destContent.MileageLowSpeedDrivenInt = BitConverter.ToInt32(mileageLowSpeedBytes);


            byte[] fuelConsumptionLowSpeedBytes = new byte[4];
            Buffer.BlockCopy(content, 66, fuelConsumptionLowSpeedBytes, 0, 4);
            destContent.FuelConsumptionLowSpeedDriven = fuelConsumptionLowSpeedBytes;
            Array.Reverse(fuelConsumptionLowSpeedBytes);
            destContent.FuelConsumptionLowSpeedDrivenInt = BitConverter.ToInt32(fuelConsumptionLowSpeedBytes);


            // Idle time at offset 70 is decoded and formatted the same way as the journey time.
            byte[] idleTimeBytes = new byte[2];
            Buffer.BlockCopy(content, 70, idleTimeBytes, 0, 2);
            destContent.IdleTime = idleTimeBytes;
            Array.Reverse(idleTimeBytes);
            destContent.IdleTimeInt = BitConverter.ToInt16(idleTimeBytes);
            destContent.IdleTimeStr = Helper.secondsToDaysHoursMinutes(destContent.IdleTimeInt);


            byte[] idleFuelConsumptionBytes = new byte[4];
            Buffer.BlockCopy(content, 72, idleFuelConsumptionBytes, 0, 4);
            destContent.IdleFuelConsumption = idleFuelConsumptionBytes;
            Array.Reverse(idleFuelConsumptionBytes);
            destContent.IdleFuelConsumptionInt = BitConverter.ToInt32(idleFuelConsumptionBytes);

            // The last byte of the record, offset 76, is the sharp-turn count; it fixes the
            // 77-byte minimum length.
            byte sharpTurningTimes = content[76];
            destContent.SharpTurningTimes = sharpTurningTimes;

            // Assigned only after every field has decoded, so a failure partway through leaves
            // dest.ContentObject as it was.
            dest.ContentObject = destContent;
        }
    }
}
