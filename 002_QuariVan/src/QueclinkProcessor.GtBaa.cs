/*
 * Parses one ASCII GTBAA accessory report with the _rgxGtBaa pattern and copies each captured
 * field onto a dynamic ExpandoObject, which is then stored in dest.ContentObject. Text fields are
 * copied as strings. Accuracy, speed, direction, altitude and coordinates become numbers, with 0
 * for text that fails to parse. The GPS and send times are kept both as raw strings and as UTC
 * values built by Helper. Only groups that took part in the match add a property, so consumers
 * must check for a member before reading it.
 */
using System;
using System.Dynamic;
using System.Globalization;
namespace QuariVan
{
    public partial class QueclinkProcessor : TMProcessor
    {
        /// <summary>
        /// Inner processing for GTBAA messages from accessories
        /// </summary>
        private static void processGTBAA(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            var text = data.ToASCII();
            var match = _rgxGtBaa.Match(text);
            // A message the pattern does not match returns without touching dest, so ContentObject
            // keeps whatever value it already had.
            if (!match.Success) return;

            // These serve only as out targets for the TryParse checks; each accepted string is
            // parsed a second time by Convert.
            float tempFloat;
            int tempInt;

            dynamic obj = new ExpandoObject();
            // A group that did not take part in the match is skipped, so the property is absent
            // from the object rather than set to null or empty.
            if (match.Groups["ProtocolVersion"].Success)
                obj.ProtocolVersion = match.Groups["ProtocolVersion"].ToString();
            if (match.Groups["UniqueID"].Success)
                obj.UniqueID = match.Groups["UniqueID"].ToString();
            if (match.Groups["DeviceName"].Success)
                obj.DeviceName = match.Groups["DeviceName"].ToString();
            if (match.Groups["Index"].Success)
                obj.Index = match.Groups["Index"].ToString();
            if (match.Groups["AccessoryType"].Success)
                obj.AccessoryType = match.Groups["AccessoryType"].ToString();
            if (match.Groups["AccessoryModel"].Success)
                obj.AccessoryModel = match.Groups["AccessoryModel"].ToString();
            if (match.Groups["AlarmType"].Success)
                obj.AlarmType = match.Groups["AlarmType"].ToString();
            if (match.Groups["AppendMask"].Success)
                obj.AppendMask = match.Groups["AppendMask"].ToString();
            if (match.Groups["AccessoryName"].Success)
                obj.AccessoryName = match.Groups["AccessoryName"].ToString();
            if (match.Groups["AccessoryMAC"].Success)
                obj.AccessoryMAC = match.Groups["AccessoryMAC"].ToString();
            if (match.Groups["AccessoryConnectionStatus"].Success)
                obj.AccessoryConnectionStatus = match.Groups["AccessoryConnectionStatus"].ToString();
            if (match.Groups["AccessoryVoltage"].Success)
                obj.AccessoryVoltage = match.Groups["AccessoryVoltage"].ToString();
            if (match.Groups["AccessoryTemperature"].Success)
                obj.AccessoryTemperature = match.Groups["AccessoryTemperature"].ToString();
            if (match.Groups["AccessoryHumidity"].Success)
                obj.AccessoryHumidity = match.Groups["AccessoryHumidity"].ToString();
            // An empty or non-numeric capture fails TryParse and yields 0, while "5" yields 5.
            if (match.Groups["GPSAccuracy"].Success)
                obj.GPSAccuracy = ((Int32.TryParse(match.Groups["GPSAccuracy"].ToString(), out tempInt)) ? Convert.ToInt32(match.Groups["GPSAccuracy"].ToString()) : 0);

            // Single.TryParse and Convert.ToSingle use the invariant culture, so a value such as
            // "12.5" parses the same way on any machine.
            if (match.Groups["Speed"].Success)
                obj.SpeedKph = (Single.TryParse(match.Groups["Speed"].ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out tempFloat) ? Convert.ToSingle(match.Groups["Speed"].ToString(), CultureInfo.InvariantCulture) : 0);

            if (match.Groups["Azimuth"].Success)
            {
                var azimuth = match.Groups["Azimuth"].ToString();
                // Only an empty capture maps to 0; any other text goes straight to
                // Convert.ToInt32, so a non-integer such as "12.5" throws FormatException and
                // dest.ContentObject is never assigned.
                obj.Direction = string.IsNullOrEmpty(azimuth) ? 0 : Convert.ToInt32(azimuth);
            }

            // Follows the same float rule as speed: "-15.3" becomes -15.3, and text that fails
            // TryParse becomes 0.
            if (match.Groups["Altitude"].Success)
                obj.Altitude = (Single.TryParse(match.Groups["Altitude"].ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out tempFloat) ? Convert.ToSingle(match.Groups["Altitude"].ToString(), CultureInfo.InvariantCulture) : 0);

            // Coordinates are held as float like the other decimal fields, and an empty capture
            // gives 0.
            if (match.Groups["Longitude"].Success)
                obj.Longitude = (Single.TryParse(match.Groups["Longitude"].ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out tempFloat) ? Convert.ToSingle(match.Groups["Longitude"].ToString(), CultureInfo.InvariantCulture) : 0);

            if (match.Groups["Latitude"].Success)
                obj.Latitude = (Single.TryParse(match.Groups["Latitude"].ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out tempFloat) ? Convert.ToSingle(match.Groups["Latitude"].ToString(), CultureInfo.InvariantCulture) : 0);

            if (match.Groups["GPSUTCTime"].Success)
            {
                // The raw text is stored before conversion, so the original digits remain
                // available beside the UTC value.
                obj.UtcDateTimeStr = match.Groups["GPSUTCTime"].ToString();
                obj.UtcDateTimeObject = Helper.YYYYMMDDHHmmssToDateTime(obj.UtcDateTimeStr, System.DateTimeKind.Utc);
            }

            // Cell tower identifiers stay as text, which keeps any leading zeros in the capture.
            if (match.Groups["MCC"].Success) obj.MCC = match.Groups["MCC"].ToString();
            if (match.Groups["MNC"].Success) obj.MNC = match.Groups["MNC"].ToString();
            if (match.Groups["LAC"].Success) obj.LAC = match.Groups["LAC"].ToString();
            if (match.Groups["CellID"].Success) obj.CellID = match.Groups["CellID"].ToString();
            if (match.Groups["Reserved"].Success) obj.Reserved = match.Groups["Reserved"].ToString();
            if (match.Groups["SendTime"].Success)
            {
                obj.UtcSendTimeStr = match.Groups["SendTime"].ToString();
                obj.UtcSendTimeObject = Helper.YYYYMMDDHHmmssToDateTime(obj.UtcSendTimeStr, System.DateTimeKind.Utc);
            }
            // The count number is kept both as the captured hex text and as the bytes that
            // Helper.HexToBytes returns for it.
            if (match.Groups["CountNumber"].Success)
            {
                obj.CountNumberHexStr = match.Groups["CountNumber"].ToString();
                obj.CountNumberHex = Helper.HexToBytes(obj.CountNumberHexStr);
            }

            // Assigned last, so dest receives the object only after every field has been read
            // without an exception.
            dest.ContentObject = obj;
        }
    }
}
