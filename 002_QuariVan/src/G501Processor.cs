/*
 * Decodes G501 tracker messages into a dynamic property bag. Process casts the received data,
 * compares the message id's hex string with the login and position message ids to pick a decoder,
 * and puts the result in the ContentObject of a new G501ProcessedData. The login decoder copies
 * fixed-offset byte fields. The position decoder reads big-endian integers at fixed offsets, then
 * walks a chain of id-length extended records from byte 28. One of those records (id 243) holds a
 * nested chain of OBD records, which is walked afterwards and decoded type by type.
 */
using System;
using NLog;
using System.Dynamic; 

namespace QuariVan
{
    /// <summary>
    /// Holds no per-message state apart from the logger, so each call decodes from scratch into a
    /// new ExpandoObject.
    /// </summary>
    public class G501Processor : TMProcessor
    {
        /// <summary>
        /// Set only through setLogger. Both catch blocks log through it, so setLogger must run
        /// before Process can safely reach an error path.
        /// </summary>
        private ILogger _logger;
        /// <summary>
        /// Any exception that escapes the decoders is logged here as three lines (a fixed text, the
        /// message and the stack trace), and the caller gets null instead of a partial result.
        /// Too-short bodies, out-of-range record lengths and a data object of the wrong type all
        /// end up here.
        /// </summary>
        public override ProcessedData Process(TMClientReceivedData data)
        {
            try
            {
                return processData(data);
            }
            catch (Exception ex)
            {
                _logger.Error("Error processing data");
                _logger.Error(ex.Message);
                _logger.Error(ex.StackTrace);
            }
            // Reached only from the catch block, because the try block always returns.
            return null;
        }

        public void setLogger(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// The cast to G501ReceivedData throws InvalidCastException for any other
        /// TMClientReceivedData, and Process turns that into null. If the id matches neither login
        /// nor position, a new G501ProcessedData is still returned, but its ContentObject is never
        /// set by this class.
        /// </summary>
        private G501ProcessedData processData(TMClientReceivedData data)
        {
            G501ProcessedData destination = new G501ProcessedData();
            // The id is compared as a hex string: the constant byte array goes through
            // Helper.BytesToHex and is then checked against GetMessageIdStr with string equality.
            if (((G501ReceivedData)data).GetMessageIdStr() == Helper.BytesToHex(G501ReceivedData.MESSAGE_ID_TRACKER_LOGIN))
            {
                processLogin((G501ReceivedData)data, destination);
            }
            else if (((G501ReceivedData)data).GetMessageIdStr() == Helper.BytesToHex(G501ReceivedData.MESSAGE_ID_POSITION_MESSAGE))
            {
                processPositionMessage((G501ReceivedData)data, destination);
            }
            return destination;
        }

        /// <summary>
        /// Reads a fixed layout from the unescaped body: country 0-1, city 2-3, factory id 4-8,
        /// device type 9-28, id 29-35, color 36, car number 37-44. The body therefore needs at
        /// least 45 bytes, or a copy or the index at 36 throws and Process returns null. The fields
        /// are stored as raw byte arrays and are not decoded into strings or numbers.
        /// </summary>
        private void processLogin(G501ReceivedData data, G501ProcessedData destination)
        {
            byte[] tmpData = data.UnescapedBody;
            // country code
            dynamic properties = new ExpandoObject();
            var destinationCountryCode = new byte[2];
            Buffer.BlockCopy(tmpData, 0, destinationCountryCode, 0, 2);
            properties.CountryCodeData = destinationCountryCode;
            // city code
            var destinationCityCode = new byte[2];
            Buffer.BlockCopy(tmpData, 2, destinationCityCode, 0, 2);
            properties.CityCodeData = destinationCityCode;
            // factory id
            var destinationFactoryId = new byte[5];
            Buffer.BlockCopy(tmpData, 4, destinationFactoryId, 0, 5);
            properties.FactoryIdData = destinationFactoryId;
            // device type
            var destinationDeviceType = new byte[20];
            Buffer.BlockCopy(tmpData, 9, destinationDeviceType, 0, 20);
            properties.DeviceTypeData = destinationDeviceType;
            // id
            var destinationId = new byte[7];
            Buffer.BlockCopy(tmpData, 29, destinationId, 0, 7);
            properties.IdData = destinationId;
            // color
            byte? destinationColor;
            // The color is a single byte read directly, with no copy. It is stored as a nullable
            // byte, but it always has a value here.
            destinationColor = tmpData[36];
            properties.ColorData = destinationColor;
            // car number
            var destinationCarNumber = new byte[8];
            Buffer.BlockCopy(tmpData, 37, destinationCarNumber, 0, 8);
            properties.CarNumberData = destinationCarNumber;
            // The whole property bag replaces ContentObject in one step, after every field has
            // been read, so a failure partway through never leaves a half-filled object on
            // destination.
            destination.ContentObject = properties;
        }

        /// <summary>
        /// The first 28 bytes are fixed: alarm flag 0-3, status 4-7, latitude 8-11, longitude
        /// 12-15, altitude 16-17, speed 18-19, direction 20-21, BCD time 22-27. After them come the
        /// optional extended records, and then the OBD records found inside them. A body shorter
        /// than 28 bytes throws in a copy, and Process returns null.
        /// </summary>
        private void processPositionMessage(G501ReceivedData data, G501ProcessedData destination)
        {
            byte[] tmpData = data.UnescapedBody;
            dynamic properties = new ExpandoObject();
            // alarm flag
            var destinationAlarmFlag = new byte[4];
            Buffer.BlockCopy(tmpData, 0, destinationAlarmFlag, 0, 4);
            properties.AlarmFlagData = destinationAlarmFlag;
            // BitConverter reads in the host's byte order. Reversing the big-endian wire bytes
            // first gives the intended value on little-endian hosts. For example, wire bytes 00 00
            // 00 05 become 5. The same pattern is used for every multi-byte integer below.
            Array.Reverse(destinationAlarmFlag);
            properties.AlarmFlag = BitConverter.ToUInt32(destinationAlarmFlag);
            // status flag
            var destinationStatusFlag = new byte[4];
            Buffer.BlockCopy(tmpData, 4, destinationStatusFlag, 0, 4);
            properties.StatusFlagData = destinationStatusFlag;
            Console.WriteLine("StatusFlagData");
            Console.WriteLine(Helper.BytesToHex(properties.StatusFlagData));
            Array.Reverse(destinationStatusFlag);
            properties.StatusFlag = BitConverter.ToUInt32(destinationStatusFlag);
            // Each boolean is one bit of the decoded status word. For example, a status of 0x0B
            // sets Acc, GpsFix and WestLongitude, and leaves SouthLatitude false.
            properties.StatusFlagAcc = (properties.StatusFlag & 0x1) != 0;
            properties.StatusFlagGpsFix = (properties.StatusFlag & 0x2) != 0;
            properties.StatusFlagSouthLatitude = (properties.StatusFlag & 0x4) != 0;
            properties.StatusFlagWestLongitude = (properties.StatusFlag & 0x8) != 0;
            // latitude
            var destinationLatitude = new byte[4];
            Buffer.BlockCopy(tmpData, 8, destinationLatitude, 0, 4);
            properties.LatitudeData = destinationLatitude;
            Array.Reverse(destinationLatitude);
            // The unsigned raw value is in millionths of a degree. For example, 22543096 becomes
            // 22.543096. The value stays positive, and the hemisphere is only given by the status
            // flag bits.
            properties.Latitude = Math.Round(BitConverter.ToUInt32(destinationLatitude) / 1000000.0, 6);
            var destinationLongitude = new byte[4];
            Buffer.BlockCopy(tmpData, 12, destinationLongitude, 0, 4);
            properties.LongitudeData = destinationLongitude;
            Console.WriteLine("LongitudeData");
            Console.WriteLine(Helper.BytesToHex(destinationLongitude));
            Array.Reverse(destinationLongitude);
            // Decoded like latitude. For example, raw 114057865 becomes 114.057865, with west
            // shown only by StatusFlagWestLongitude.
            properties.Longitude = Math.Round(BitConverter.ToUInt32(destinationLongitude) / 1000000.0, 6);
            // height
            var destinationHeight = new byte[2];
            Buffer.BlockCopy(tmpData, 16, destinationHeight, 0, 2);
            properties.AltitudeData = destinationHeight;
            Array.Reverse(destinationHeight);
            // A two-byte unsigned value, so altitudes below zero cannot be represented. The range
            // is 0 to 65535.
            properties.AltitudeMeters = BitConverter.ToUInt16(destinationHeight);
            // speed
            var destinationSpeed = new byte[2];
            Buffer.BlockCopy(tmpData, 18, destinationSpeed, 0, 2);
            properties.SpeedData = destinationSpeed;
            Array.Reverse(destinationSpeed);
            // The raw two-byte value is multiplied by 100 in integer arithmetic and then cast to
            // double. For example, raw 12 gives 1200. Rounding to two decimals has no effect on a
            // whole number.
            properties.SpeedMeters = Math.Round((double)(BitConverter.ToUInt16(destinationSpeed) * 100), 2);
            // direction
            var destinationDirection = new byte[2];
            Buffer.BlockCopy(tmpData, 20, destinationDirection, 0, 2);
            properties.DirectionData = destinationDirection;
            Array.Reverse(destinationDirection);
            // Stored without scaling, as an unsigned value from 0 to 65535.
            properties.Direction = BitConverter.ToUInt16(destinationDirection);
            // date time
            var destinationDateTime = new byte[6];
            Buffer.BlockCopy(tmpData, 22, destinationDateTime, 0, 6);
            properties.DateTimeData = destinationDateTime;
            // The hex string is taken before the array is reversed, so DateTimeBCD keeps the wire
            // order of the six BCD bytes. The conversion on the next lines reads this string, not
            // the reversed array.
            properties.DateTimeBCD = Helper.BytesToHex(destinationDateTime);
            Array.Reverse(destinationDateTime);
            properties.DateTime = Helper.dateTimeBCDToDateTime(properties.DateTimeBCD);
            // Only bodies longer than the 28-byte fixed block can hold extended records, and each
            // record is laid out as id byte, length byte, then that many payload bytes.
            if (tmpData.Length > 28)
            {
                var offset = 28;
                // The loop continues only while at least three bytes remain. For example, with a
                // 40-byte body and a record at 28 of id 1 and length 4, the next offset is 34, and
                // 34 < 38 so the loop goes on. A null from the reader stops the walk early.
                while (offset < tmpData.Length - 2)
                {
                    byte[] extendedReportData;
                    int? num = getNextExtendedReport(tmpData, offset, out extendedReportData);
                    if (!num.HasValue)
                        break;
                    offset = num.Value;
                    // Each record writes its fields onto the same bag. A later record with the
                    // same id overwrites the values of an earlier one.
                    processExtendedReport(extendedReportData, properties);
                }
            }
            // ObdData exists on the bag only if an id-243 extended record was seen. Reading a
            // missing member of an ExpandoObject through dynamic throws, and this catch logs that
            // and lets the position result still be returned. Errors inside the OBD walk are
            // handled here as well, so they never reach Process.
            try
            {
                var offset = 0;
                byte[] obdData = properties.ObdData;
                // OBD records are read back to back from offset 0 of the extracted payload, each
                // moving the offset past the record it consumed.
                while (offset < obdData.Length)
                {
                    byte[] obdReportData;
                    int? num = getNextObdReport(obdData, offset, out obdReportData);
                    if (!num.HasValue)
                        break;
                    offset = num.Value;
                    processObdReport(obdReportData, properties);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("No OBD Report: " + ex.Message);
            }
            // Set even when the OBD step failed, so the position fields decoded above are kept.
            destination.ContentObject = properties;
        }

        /// <summary>
        /// Returns the offset just past the record, and gives back a copy of the whole record with
        /// its id and length bytes included. The length byte is checked only against the body's
        /// total length, so a record that runs past the end of the body makes BlockCopy throw. That
        /// exception goes up to Process, which returns null.
        /// </summary>
        private int? getNextExtendedReport(byte[] body, int lastOffset, out byte[] extendedReportData)
        {
            // Reading at lastOffset + 1 needs two bytes left, which the caller's loop condition
            // already guarantees.
            var length = (int)body[lastOffset + 1];
            if (length > body.Length)
            {
                extendedReportData = null;
                return new int?();
            }
            extendedReportData = new byte[length + 2];
            System.Buffer.BlockCopy(body, lastOffset, extendedReportData, 0, length + 2);
            return lastOffset + length + 2;
        }

        /// <summary>
        /// The record's first byte selects the field, and its payload starts at index 2. Ids not
        /// listed here, apart from 243, are ignored without error.
        /// </summary>
        private void processExtendedReport(byte[] extendedReportData, dynamic c)
        {
            if (extendedReportData[0] == 1)
            {
                var destinationMileage = new byte[4];
                Buffer.BlockCopy(extendedReportData, 2, destinationMileage, 0, 4);
                c.MileageData = destinationMileage;
                Array.Reverse(destinationMileage);
                // These 4 bytes are big-endian and are reversed before reading. The value is
                // then divided by 100 and rounded to two decimals.
                // For example, 12345 gives 123.45.
                c.MileageMeters = Math.Round(BitConverter.ToUInt32(destinationMileage) / 100.0, 2);
            }
            else if (extendedReportData[0] == 2)
            {
                var destinationFuelLevel = new byte[2];
                Buffer.BlockCopy(extendedReportData, 2, destinationFuelLevel, 0, 2);
                c.FuelLevelData = destinationFuelLevel;
                Array.Reverse(destinationFuelLevel);
                // The raw value is multiplied by 10. For example, raw 45 stores 450.
                c.FuelLevelLiters = (int)BitConverter.ToUInt16(destinationFuelLevel) * 10;
            }
            else if (extendedReportData[0] == (byte)37)
            {
                var destinationStatusExtend = new byte[4];
                Buffer.BlockCopy(extendedReportData, 2, destinationStatusExtend, 0, 4);
                // The extended status and the IO status below are kept only as raw bytes, and are
                // not decoded into flags.
                c.ExtendStatusData = destinationStatusExtend;
            }
            else if (extendedReportData[0] == (byte)42)
            {
                var destinationIoStatus = new byte[2];
                Buffer.BlockCopy(extendedReportData, 2, destinationIoStatus, 0, 2);
                c.IoStatusData = destinationIoStatus;
            }
            else if (extendedReportData[0] == (byte)48)
            {
                // A single payload byte stored as it is, from 0 to 255.
                var destinationNetworkSignal = extendedReportData[2];
                c.NetworkSignal = destinationNetworkSignal;
            }
            else if (extendedReportData[0] == (byte)49)
            {
                var destinationSatelliteQuality = extendedReportData[2];
                c.SatelliteQuality = destinationSatelliteQuality;
            }
            else if (extendedReportData[0] == (byte)227)
            {
                var destinationBatteryData = new byte[6];
                Buffer.BlockCopy(extendedReportData, 2, destinationBatteryData, 0, 6);
                c.BatteryData = destinationBatteryData;
            }
            else
            {
                // Id 243 is the only remaining id that is handled. Its whole payload becomes
                // ObdData, which processPositionMessage then walks as a separate OBD record chain.
                if (extendedReportData[0] != (byte)243)
                    return;
                // The length byte is the payload size, so the copy takes exactly the bytes after
                // the two-byte header.
                var length = (int)extendedReportData[1];
                var destinationObdData = new byte[length];
                Buffer.BlockCopy(extendedReportData, 2, destinationObdData, 0, length);
                c.ObdData = destinationObdData;
            }
        }

        /// <summary>
        /// OBD records have a three-byte header: a two-byte big-endian type, then a one-byte
        /// payload length. The returned offset skips header and payload, so a length of 2 at offset
        /// 0 gives 5. A record that runs past the end of the payload throws, and the catch in
        /// processPositionMessage logs it.
        /// </summary>
        private int? getNextObdReport(byte[] body, int lastOffset, out byte[] obdReportData)
        {
            var length = (int)body[lastOffset + 2];
            if (length > body.Length)
            {
                obdReportData = null;
                return new int?();
            }
            obdReportData = new byte[length + 3];
            System.Buffer.BlockCopy(body, lastOffset, obdReportData, 0, length + 3);
            return lastOffset + length + 3;
        }

        /// <summary>
        /// The type is read as a signed 16-bit value after the byte reversal, and the payload
        /// starts at index 3. Unknown types fall through to the default branch and are ignored.
        /// </summary>
        private void processObdReport(byte[] obdReportData, dynamic c)
        {
            var obdTypeData = new byte[2];
            Buffer.BlockCopy(obdReportData, 0, obdTypeData, 0, 2);
            Array.Reverse(obdTypeData);
            var obdType = BitConverter.ToInt16(obdTypeData);
            switch (obdType)
            {
                case 2:
                    var destinationObdSpeed = new byte[2];
                    Buffer.BlockCopy(obdReportData, 3, destinationObdSpeed, 0, 2);
                    c.ObdSpeedData = destinationObdSpeed;
                    Array.Reverse(destinationObdSpeed);
                    // This value is reversed like the others. The integer division by 100 happens before
                    // rounding, so the result is always a whole number.
                    c.ObdSpeedMetersPerHour = Math.Round((double)(BitConverter.ToUInt16(destinationObdSpeed) / 100), 2);
                    break;
                case 3:
                    var destinationObdEngineSpeed = new byte[2];
                    Buffer.BlockCopy(obdReportData, 3, destinationObdEngineSpeed, 0, 2);
                    c.ObdEngineSpeedData = destinationObdEngineSpeed;
                    Array.Reverse(destinationObdEngineSpeed);
                    // Engine speed is stored unscaled, as an unsigned value from 0 to 65535.
                    c.ObdEngineSpeedRpm = BitConverter.ToUInt16(destinationObdEngineSpeed);
                    break;
                case 4:
                    var destinationObdBatteryVoltage = new byte[2];
                    Buffer.BlockCopy(obdReportData, 3, destinationObdBatteryVoltage, 0, 2);
                    c.ObdBatteryVoltageData = destinationObdBatteryVoltage;
                    Array.Reverse(destinationObdBatteryVoltage);
                    // Integer division by 1000 happens before the cast, so the fraction is
                    // dropped. For example, raw 12600 gives 12.
                    c.ObdBatteryVoltage = (int)(BitConverter.ToUInt16(destinationObdBatteryVoltage) / 1000);
                    break;
                case 5:
                    var destinationObdTotalMileage = new byte[4];
                    Buffer.BlockCopy(obdReportData, 3, destinationObdTotalMileage, 0, 4);
                    c.ObdTotalMileageData = destinationObdTotalMileage;
                    Array.Reverse(destinationObdTotalMileage);
                    // Integer division by 100 on an unsigned value, so raw 123456 gives 1234. Type
                    // 257 writes the same two properties, so whichever of the two comes later in
                    // the chain wins.
                    c.ObdTotalMileageMeters = (uint)(BitConverter.ToUInt32(destinationObdTotalMileage) / 100U);
                    break;
                case 6:
                    var destinationObdInstantFuelIdling = new byte[2];
                    Buffer.BlockCopy(obdReportData, 3, destinationObdInstantFuelIdling, 0, 2);
                    c.ObdInstantFuelConsumptionIdlingData = destinationObdInstantFuelIdling;
                    Array.Reverse(destinationObdInstantFuelIdling);
                    // Scaled by 10. For example, raw 3 gives 30. The driving value of type 7 below
                    // uses the same scale.
                    c.ObdInstantFuelConsumptionIdlingLiters = (int)BitConverter.ToUInt16(destinationObdInstantFuelIdling) * 10;
                    break;
                case 7:
                    var destinationObdInstantFuelDriving = new byte[2];
                    Buffer.BlockCopy(obdReportData, 3, destinationObdInstantFuelDriving, 0, 2);
                    c.ObdInstantFuelConsumptionDrivingData = destinationObdInstantFuelDriving;
                    Array.Reverse(destinationObdInstantFuelDriving);
                    c.ObdInstantFuelConsumptionDrivingLiters = (int)BitConverter.ToUInt16(destinationObdInstantFuelDriving) * 10;
                    break;
                case 8:
                    // A single byte stored without scaling.
                    var destinationObdEngineLoadPercentage = obdReportData[3];
                    c.ObdEngineLoadPercentage = destinationObdEngineLoadPercentage;
                    break;
                case 9:
                    var destinationObdCoolantTemperature = new byte[2];
                    Buffer.BlockCopy(obdReportData, 3, destinationObdCoolantTemperature, 0, 2);
                    c.ObdCoolantTemperatureData = destinationObdCoolantTemperature;
                    Array.Reverse(destinationObdCoolantTemperature);
                    // The raw value is read as signed and 40 is added. For example, raw 50 gives
                    // 90.
                    c.ObdCoolantTemperatureCelsius = (int)(BitConverter.ToInt16(destinationObdCoolantTemperature) + 40);
                    break;
                case 11:
                    var destinationObdMap = new byte[2];
                    Buffer.BlockCopy(obdReportData, 3, destinationObdMap, 0, 2);
                    c.ObdMapData = destinationObdMap;
                    Array.Reverse(destinationObdMap);
                    c.ObdMapKpa = BitConverter.ToUInt16(destinationObdMap);
                    break;
                case 12:
                    var destinationObdMat = new byte[2];
                    Buffer.BlockCopy(obdReportData, 3, destinationObdMat, 0, 2);
                    c.ObdMatData = destinationObdMat;
                    Array.Reverse(destinationObdMat);
                    // Unlike the coolant case, this raw value is unsigned before the 40 is added.
                    // For example, raw 20 gives 60.
                    c.ObdMatCelsius = (int)(BitConverter.ToUInt16(destinationObdMat) + 40);
                    break;
                case 13:
                    var destinationObdIntake = new byte[2];
                    Buffer.BlockCopy(obdReportData, 3, destinationObdIntake, 0, 2);
                    c.ObdIntakeFlowRateData = destinationObdIntake;
                    Array.Reverse(destinationObdIntake);
                    // Integer division, so raw 250 gives 2.
                    c.ObdIntakeFlowRatePercentage = (int)BitConverter.ToUInt16(destinationObdIntake) / 100;
                    break;
                case 14:
                    var destinationObdThrottle = obdReportData[3];
                    c.ObdThrottlePositionData = destinationObdThrottle;
                    // Maps a byte from 0 to 255 onto a whole percent, truncating. For example, 128
                    // gives 12800 / 255 = 50.
                    c.ObdThrottlePositionPercentage = (int)destinationObdThrottle * 100 / (int)byte.MaxValue;
                    break;
                case 15:
                    var destinationObdIgnition = obdReportData[3];
                    c.ObdIgnitionTimingData = destinationObdIgnition;
                    // Half-degree steps with an offset of -64. For example, raw 140 gives 6.0, and
                    // raw 0 gives -64.0.
                    c.ObdIgnitionTimingDegrees = ((double)destinationObdIgnition * 0.5 - 64.0);
                    break;
                case 80:
                    var destinationObdVin = new byte[17];
                    // Always copies 17 bytes no matter what the header length says, and converts
                    // them to text with Helper.BytesToAscii.
                    Buffer.BlockCopy(obdReportData, 3, destinationObdVin, 0, 17);
                    c.ObdVehicleVinData = destinationObdVin;
                    c.ObdVehicleVin = Helper.BytesToAscii(destinationObdVin);
                    break;
                case 81:
                    // The header's length byte decides how many fault code bytes are copied. A
                    // length of zero stores an empty string instead of an array, so consumers see
                    // a different type in that case.
                    var destinationObdFaultCodeLength = obdReportData[2];
                    if (destinationObdFaultCodeLength == (byte)0)
                    {
                        c.ObdFaultCodeData = "";
                        break;
                    }
                    var destinationObdFaultCodeData = new byte[(int)destinationObdFaultCodeLength];
                    Buffer.BlockCopy(obdReportData, 3, destinationObdFaultCodeData, 0, (int)destinationObdFaultCodeLength);
                    c.ObdFaultCodeData = destinationObdFaultCodeData;
                    break;
                case 82:
                    var destinationObdTripId = new byte[4];
                    Buffer.BlockCopy(obdReportData, 3, destinationObdTripId, 0, 4);
                    c.ObdTripIdData = destinationObdTripId;
                    Array.Reverse(destinationObdTripId);
                    // The trip id is a four-byte unsigned value stored unscaled.
                    c.ObdTripId = BitConverter.ToUInt32(destinationObdTripId);
                    break;
                case 256:
                    var destinationObdTripMileage = new byte[2];
                    Buffer.BlockCopy(obdReportData, 3, destinationObdTripMileage, 0, 2);
                    c.ObdTripMileageData = destinationObdTripMileage;
                    Array.Reverse(destinationObdTripMileage);
                    // Integer division by 100. For example, raw 1234 gives 12.
                    c.ObdTripMileageMeters = (int)BitConverter.ToUInt16(destinationObdTripMileage) / 100;
                    break;
                case 257:
                    var destinationObdTotalMileageMeters = new byte[4];
                    Buffer.BlockCopy(obdReportData, 3, destinationObdTotalMileageMeters, 0, 4);
                    c.ObdTotalMileageData = destinationObdTotalMileageMeters;
                    Array.Reverse(destinationObdTotalMileageMeters);
                    c.ObdTotalMileageMeters = BitConverter.ToUInt32(destinationObdTotalMileageMeters) / 100U;
                    break;
                case 258:
                    var destinationObdTripFuelConsumption = new byte[2];
                    Buffer.BlockCopy(obdReportData, 3, destinationObdTripFuelConsumption, 0, 2);
                    c.ObdTripFuelConsumptionData = destinationObdTripFuelConsumption;
                    Array.Reverse(destinationObdTripFuelConsumption);
                    // Types 258 and 260 both write ObdTripFuelConsumptionData, so the raw bytes of
                    // whichever comes later replace the earlier ones. The decoded properties have
                    // different names.
                    c.ObdTripFuelConsumptionLiters = (int)BitConverter.ToUInt16(destinationObdTripFuelConsumption) * 10;
                    break;
                case 259:
                    var destinationObdTotalFuelConsumptionLiters = new byte[4];
                    Buffer.BlockCopy(obdReportData, 3, destinationObdTotalFuelConsumptionLiters, 0, 4);
                    c.ObdTotalFuelConsumptionData = destinationObdTotalFuelConsumptionLiters;
                    Array.Reverse(destinationObdTotalFuelConsumptionLiters);
                    // An unsigned multiply by 10, which wraps modulo 2^32 for raw values above
                    // 429496729.
                    c.ObdTotalFuelConsumptionLiters = BitConverter.ToUInt32(destinationObdTotalFuelConsumptionLiters) * 10U;
                    break;
                case 260:
                    var destinationObdTripFuelConsumptionLiters = new byte[2];
                    Buffer.BlockCopy(obdReportData, 3, destinationObdTripFuelConsumptionLiters, 0, 2);
                    c.ObdTripFuelConsumptionData = destinationObdTripFuelConsumptionLiters;
                    Array.Reverse(destinationObdTripFuelConsumptionLiters);
                    // Integer division by 10. For example, raw 85 gives 8.
                    c.ObdTripFuelConsumptionLitersPer100Km = (int)BitConverter.ToUInt16(destinationObdTripFuelConsumptionLiters) / 10;
                    break;
                case 268:
                    var destinationObdTripAvgSpeed = new byte[2];
                    Buffer.BlockCopy(obdReportData, 3, destinationObdTripAvgSpeed, 0, 2);
                    c.ObdTripAvgSpeedData = destinationObdTripAvgSpeed;
                    Array.Reverse(destinationObdTripAvgSpeed);
                    // Integer division by 100. For example, raw 6050 gives 60. The maximum speed
                    // of type 269 below uses the same scale.
                    c.ObdTripAvgSpeedMetersPerHour = (int)BitConverter.ToUInt16(destinationObdTripAvgSpeed) / 100;
                    break;
                case 269:
                    var destinationObdTripMaxSpeed = new byte[2];
                    Buffer.BlockCopy(obdReportData, 3, destinationObdTripMaxSpeed, 0, 2);
                    c.ObdTripMaxSpeedData = destinationObdTripMaxSpeed;
                    Array.Reverse(destinationObdTripMaxSpeed);
                    c.ObdTripMaxSpeedMetersPerHour = (int)BitConverter.ToUInt16(destinationObdTripMaxSpeed) / 100;
                    break;
                case 270:
                    var destinationObdTripMaxEngineSpeed = new byte[2];
                    Buffer.BlockCopy(obdReportData, 3, destinationObdTripMaxEngineSpeed, 0, 2);
                    c.ObdTripMaxEngineSpeedData = destinationObdTripMaxEngineSpeed;
                    Array.Reverse(destinationObdTripMaxEngineSpeed);
                    c.ObdTripMaxEngineSpeedRpm = BitConverter.ToUInt16(destinationObdTripMaxEngineSpeed);
                    break;
                case 271:
                    var destinationObdTripMaxCoolantTemperature = new byte[2];
                    Buffer.BlockCopy(obdReportData, 3, destinationObdTripMaxCoolantTemperature, 0, 2);
                    c.ObdTripMaxCoolantTemperatureData = destinationObdTripMaxCoolantTemperature;
                    Array.Reverse(destinationObdTripMaxCoolantTemperature);
                    // Read as signed and stored with no +40 offset, unlike the live coolant
                    // temperature of type 9.
                    c.ObdTripMaxCoolantTemperature = BitConverter.ToInt16(destinationObdTripMaxCoolantTemperature);
                    break;
                case 272:
                    var destinationObdTripMaxVoltage = new byte[2];
                    Buffer.BlockCopy(obdReportData, 3, destinationObdTripMaxVoltage, 0, 2);
                    c.ObdTripMaxVoltageData = destinationObdTripMaxVoltage;
                    Array.Reverse(destinationObdTripMaxVoltage);
                    // Signed read, then integer division by 1000. For example, raw 14200 gives 14.
                    c.ObdTripMaxVoltage = (int)BitConverter.ToInt16(destinationObdTripMaxVoltage) / 1000;
                    break;
                case 274:
                    var destinationObdTripRapidAccTimes = new byte[2];
                    Buffer.BlockCopy(obdReportData, 3, destinationObdTripRapidAccTimes, 0, 2);
                    c.ObdTripRapidAccTimesData = destinationObdTripRapidAccTimes;
                    Array.Reverse(destinationObdTripRapidAccTimes);
                    // The counters for rapid acceleration, deceleration and stop (types 274, 275
                    // and 278) are stored unscaled, from 0 to 65535.
                    c.ObdTripRapidAccTimes = BitConverter.ToUInt16(destinationObdTripRapidAccTimes);
                    break;
                case 275:
                    var destinationObdTripRapidDecTimes = new byte[2];
                    Buffer.BlockCopy(obdReportData, 3, destinationObdTripRapidDecTimes, 0, 2);
                    c.ObdTripRapidDecTimesData = destinationObdTripRapidDecTimes;
                    Array.Reverse(destinationObdTripRapidDecTimes);
                    c.ObdTripRapidDecTimes = BitConverter.ToUInt16(destinationObdTripRapidDecTimes);
                    break;
                case 278:
                    var destinationObdTripRapidStopTimes = new byte[2];
                    Buffer.BlockCopy(obdReportData, 3, destinationObdTripRapidStopTimes, 0, 2);
                    c.ObdTripRapidStopTimesData = destinationObdTripRapidStopTimes;
                    Array.Reverse(destinationObdTripRapidStopTimes);
                    c.ObdTripRapidStopTimes = BitConverter.ToUInt16(destinationObdTripRapidStopTimes);
                    break;
                // Every type not listed above, including 10 and 273, is skipped, and the walk goes
                // on to the next record.
                default:
                    break;
            }
        }
    }
}
