/*
 * Copies the position, cell-tower and timing groups of a regex match onto a dynamic record,
 * turning blank or unparsable numbers into zero and setting the timestamp objects only when their
 * text is valid.
 */
using System;
using System.Globalization;
using NLog;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Collections.Concurrent;

namespace QuariVan
{
    public partial class QueclinkProcessor : TMProcessor
    {
        private static void processCommonFields(Match m, dynamic c)
        {
            // TryParse only gates the value here; the number is parsed again by Convert, both in
            // the current culture, and a blank or non-numeric group gives 0.
            c.GNSSAccuracy = int.TryParse(m.Groups["GNSSAccuracy"].ToString(), out int gnssAccuracyValue) ? Convert.ToInt32(m.Groups["GNSSAccuracy"].ToString()) : 0;
            // Invariant culture with AllowThousands reads "1,234.5" as 1234.5 whatever the server
            // locale; the out value is discarded and reused by the later fields.
            c.SpeedKph = float.TryParse(m.Groups["Speed"].ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float speedValue) ? Convert.ToSingle(m.Groups["Speed"].ToString(), CultureInfo.InvariantCulture) : 0;
            var azimuth = m.Groups["Azimuth"].ToString();
            // Only an empty azimuth defaults to 0; any other text goes straight to Convert.ToInt32
            // without a TryParse check.
            c.Direction = string.IsNullOrEmpty(azimuth) ? 0 : Convert.ToInt32(azimuth);
            // Runs after the default, so a missing azimuth still yields the word for 0 degrees.
            c.DirectionWord = Helper.degreeToDirection(c.Direction);
            c.Altitude = float.TryParse(m.Groups["Altitude"].ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out speedValue) ? Convert.ToSingle(m.Groups["Altitude"].ToString(), CultureInfo.InvariantCulture) : 0;
            c.Longitude = float.TryParse(m.Groups["Longitude"].ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out speedValue) ? Convert.ToSingle(m.Groups["Longitude"].ToString(), CultureInfo.InvariantCulture) : 0;
            c.Latitude = float.TryParse(m.Groups["Latitude"].ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out speedValue) ? Convert.ToSingle(m.Groups["Latitude"].ToString(), CultureInfo.InvariantCulture) : 0;
            c.UtcDateTimeStr = m.Groups["GNSSUTCTime"].ToString();
            // When the text is empty or not a valid timestamp, UtcDateTimeObject is not assigned
            // at all, so readers must not assume it is set.
            if (!string.IsNullOrEmpty(c.UtcDateTimeStr) && Helper.IsValidYYYYMMDDHHmmssToDateTime(c.UtcDateTimeStr))
                c.UtcDateTimeObject = Helper.YYYYMMDDHHmmssToDateTime(c.UtcDateTimeStr, DateTimeKind.Utc);
            c.MCC = m.Groups["MCC"].ToString();
            c.MNC = m.Groups["MNC"].ToString();
            c.LAC = m.Groups["LAC"].ToString();
            c.CellID = m.Groups["CellID"].ToString();
            c.UtcSendTimeStr = m.Groups["SendTime"].ToString();
            if (!string.IsNullOrEmpty(c.UtcSendTimeStr) && Helper.IsValidYYYYMMDDHHmmssToDateTime(c.UtcSendTimeStr))
                c.UtcSendTimeObject = Helper.YYYYMMDDHHmmssToDateTime(c.UtcSendTimeStr, DateTimeKind.Utc);
            c.CountNumberHexStr = m.Groups["CountNumber"].ToString();
            // The byte form is derived from the string just stored, so the two always come from
            // the same group.
            c.CountNumberHex = Helper.HexToBytes(c.CountNumberHexStr);
        }
    }
}
