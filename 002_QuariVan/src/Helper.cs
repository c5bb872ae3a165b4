/*
 * Stateless conversion helpers for the device parsers. They turn hex and ASCII bytes into text and
 * back, digit strings and BCD timestamps into DateTime values, and durations and second or minute
 * counts into zero-padded text. Degree-minute coordinates become decimal degrees, angles become
 * compass points or rhumb-line bearings, and local times are converted to and from UTC through the
 * NodaTime tz database. Tramigo text timestamps carry no year, so they are parsed with one shared
 * compiled regex and moved back a year when they fall in the future across a new year. The
 * remaining helpers strip null bytes and undecodable UTF-8, and check IMEIs, device types,
 * accessory numbers and zero-byte counts.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NodaTime;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using QuariVan.EF;

namespace QuariVan
{
    public class Helper
    {
        /// <summary>
        /// Seconds are optional, and the month group takes whatever text sits between the time and
        /// the day, for example "09:57 Dec 31".
        /// </summary>
        private const string PATTERN_TRAMIGO_TIMESTAMP = @"(?<hours>\d+):(?<minutes>\d+)(:(?<seconds>\d+))? (?<month>.*) (?<day>\d+)";
        private const string STRING_FORMAT_TRAMIGO_TIMESTAMP = @"{0}:{1}:{2} {3} {4}";
        private const string FORMAT_TRAMIGO_TIMESTAMP = "HH:mm:ss MMM d";
        private const int MAX_ANSI_CODE = 255;
        /// <summary>
        /// Built once and shared by every call to GetTramigoTimestamp.
        /// </summary>
        private static Regex _rgxTramigoTimestamp = new Regex(PATTERN_TRAMIGO_TIMESTAMP, RegexOptions.Compiled);

        public static string AssemblyDirectory
        {
            get
            {
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
        }

        private static string[] DIRECTIONS = { "N", "NE", "E", "SE", "S", "SW", "W", "NW", "N" };

        /// <summary>
        /// Example: bytes 0x0A 0x1B give "0A1B", with upper-case digits and no separators.
        /// </summary>
        public static string BytesToHex(Byte[] data)
        {
            return System.BitConverter.ToString(data).Replace("-", "");
        }

        public static byte[] StringToBytes(string data)
        {
            // Encoding.ASCII writes '?' for any character outside 0 to 127.
            return Encoding.ASCII.GetBytes(data);
        }

        public static string BytesToAscii(byte[] data)
        {
            return Encoding.ASCII.GetString(data);
        }

        /// <summary>
        /// Dashes are removed first, so "0A-1B" and "0A1B" both give 0x0A 0x1B. After that the
        /// input must have an even length, or the last two-character Substring throws.
        /// </summary>
        public static byte[] HexToBytes(String data)
        {
            string hex = data.Replace("-", "");
            return Enumerable.Range(0, hex.Length)
                 .Where(x => x % 2 == 0)
                 .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                 .ToArray();
        }

        /// <summary>
        /// Negative angles are wrapped into 0 to 359 first. The index is truncated, so each point
        /// covers the 45 degrees that start at it: 40 gives index 0 "N", and 100 gives 100 / 45 = 2
        /// "E".
        /// </summary>
        public static string degreeToDirection(int degree)
        {
            while (degree < 0)
            {
                degree += 360;
            }

            int index = degree % 360 / 45;

            return DIRECTIONS[index];
        }

        public static DateTime dateTimeBCDToDateTime(string bcd)
        {
            string secs = bcd.Substring(0, 2);
            string mins = bcd.Substring(2, 2);
            string years = "20" + bcd.Substring(4, 2);
            string months = bcd.Substring(6, 2);
            string days = bcd.Substring(8, 2);
            string hours = bcd.Substring(10, 2);

            string dateString = "{0}-{1}-{2} {3}:{4}:{5}";

            dateString = string.Format(dateString, years, mins, secs, months, days, hours);

            return DateTime.Parse(dateString);
        }

        public static string[] SplitString(string str, int split)
        {
            return str
            .Select((x, i) => i)
            .Where(i => i % 4 == 0)
            .Select(i => str.Substring(i, str.Length - i >= split ? split : str.Length - i)).ToArray();
        }

        /// <summary>
        /// The input must be at least 14 characters, or Substring throws. Parsing uses the current
        /// culture, and the result only reports whether the assembled text parses.
        /// </summary>
        public static bool IsValidYYYYMMDDHHmmssToDateTime(string str)
        {
            string years = str.Substring(0, 4);
            string months = str.Substring(4, 2);
            string days = str.Substring(6, 2);
            string hours = str.Substring(8, 2);
            string mins = str.Substring(10, 2);
            string secs = str.Substring(12, 2);

            string dateString = "{0}-{1}-{2} {3}:{4}:{5}";

            dateString = string.Format(dateString, years, months, days, hours, mins, secs);

            return DateTime.TryParse(dateString, out DateTime dateTime);
        }

        /// <summary>
        /// The digits are parsed into a date and then stamped with the requested Kind without any
        /// conversion. For example, "20240102030405" gives day 2, 03:04:05 of that year.
        /// </summary>
        public static DateTime YYYYMMDDHHmmssToDateTime(string str, DateTimeKind dateTimeKind)
        {
            string years = str.Substring(0, 4);
            string months = str.Substring(4, 2);
            string days = str.Substring(6, 2);
            string hours = str.Substring(8, 2);
            string mins = str.Substring(10, 2);
            string secs = str.Substring(12, 2);

            string dateString = "{0}-{1}-{2} {3}:{4}:{5}";

            dateString = string.Format(dateString, years, months, days, hours, mins, secs);

            return DateTime.SpecifyKind(DateTime.Parse(dateString), dateTimeKind);
        }

        /// <summary>
        /// Two-digit years are always placed in the 2000s; at least 12 characters are required.
        /// </summary>
        public static bool IsValidDDMMYYHHMMSS(string str)
        {
            string days = str.Substring(0, 2);
            string months = str.Substring(2, 2);
            string years = "20" + str.Substring(4, 2);
            string hours = str.Substring(6, 2);
            string mins = str.Substring(8, 2);
            string secs = str.Substring(10, 2);

            string dateString = "{0}-{1}-{2} {3}:{4}:{5}";

            dateString = string.Format(dateString, years, months, days, hours, mins, secs);

            return DateTime.TryParse(dateString, out DateTime dateTime);
        }

        public static DateTime DDMMYYHHMMSSToDateTime(string str, DateTimeKind dateTimeKind)
        {
            string days = str.Substring(0, 2);
            string months = str.Substring(2, 2);
            string years = "20" + str.Substring(4, 2);
            string hours = str.Substring(6, 2);
            string mins = str.Substring(8, 2);
            string secs = str.Substring(10, 2);

            string dateString = "{0}-{1}-{2} {3}:{4}:{5}";

            dateString = string.Format(dateString, years, months, days, hours, mins, secs);

            return DateTime.SpecifyKind(DateTime.Parse(dateString), dateTimeKind);
        }

        /// <summary>
        /// Every ".00" is removed before splitting. Example: "02:02:51.00" becomes 2*3600 + 2*60 +
        /// 51 = 7371. Inputs with neither two nor three parts give 0.
        /// </summary>
        public static int getTotalTimeSeconds(string range)
        {
            // remove .00
            // 02:02:51.00
            range = range.Replace(".00", "");
            var parts = range.Split(":");

            int sec = 0;

            if (parts.Length == 3)
            {
                sec += (Int32.Parse(parts[0]) * 60) * 60;
                sec += Int32.Parse(parts[1]) * 60;
                sec += Int32.Parse(parts[2]);
            }
            else if (parts.Length == 2)
            {
                sec += (Int32.Parse(parts[0]) * 60);
                sec += Int32.Parse(parts[1]);
            }
            return sec;
        }

        /// <summary>
        /// TotalHours is floored, so whole days fold into the hour field: one day, two hours and
        /// five minutes gives "26:05".
        /// </summary>
        public static string getHourMinutesFromTimeSpan(TimeSpan span)
        {
            return Math.Floor(span.TotalHours).ToString().PadLeft(2, '0') + ":" + span.Minutes.ToString().PadLeft(2, '0');
        }

        /// <summary>
        /// Hours appear only when there is at least one. Example: 3725 gives "01:02:05", while 125
        /// gives "02:05".
        /// </summary>
        public static string secondsToHoursMinutesSeconds(Int32 seconds)
        {
            int hours = (int)Math.Floor((decimal)(seconds / 3600));
            int rough_mins = seconds - (hours * 3600);
            int minutes = rough_mins / 60;
            rough_mins = rough_mins - (minutes * 60);

            if (hours > 0)
            {
                return string.Format("{0}:{1}:{2}", hours.ToString("D2"), minutes.ToString("D2"), rough_mins.ToString("D2"));
            }

            return string.Format("{0}:{1}", minutes.ToString("D2"), rough_mins.ToString("D2"));
        }

        /// <summary>
        /// Leftover seconds are dropped. Example: 90061 gives 1 day, 1 hour and 1 minute, which is
        /// "01:01:01"; below one day only "HH:mm" is returned.
        /// </summary>
        public static string secondsToDaysHoursMinutes(Int32 seconds)
        {
            int day = (int)Math.Floor((decimal)(seconds / 86400)); // Seconds in 24 hours = 60 * 60 * 24 = 86400 secs
            int rem = seconds - (day * 86400);
            int hour = rem / 3600;
            int min = (rem - (hour * 3600)) / 60;

            if (day > 0)
            {
                return string.Format("{0}:{1}:{2}", day.ToString("D2"), hour.ToString("D2"), min.ToString("D2"));
            }

            return string.Format("{0}:{1}", hour.ToString("D2"), min.ToString("D2"));
        }

        /// <summary>
        /// Example: 1500 minutes gives 1 day, 1 hour and 0 minutes, which is "01:01:00". The day
        /// field is always present, even when it is zero.
        /// </summary>
        public static string MinutesToDaysHoursMinutes(int minutes)
        {
            int day = (int)Math.Floor((decimal)(minutes / 24 / 60));
            int rem = minutes - (day * 24 * 60);
            int hour = (int)Math.Floor(rem / 60.0);
            int min = (rem - (hour * 60)) % 60;
            return string.Format("{0}:{1}:{2}", day.ToString("D2"), hour.ToString("D2"), min.ToString("D2"));
        }

        public static string MinutesToOptionalDaysHoursMinutes(int minutes)
        {
            int day = (int)Math.Floor((decimal)(minutes / 24 / 60));
            int rem = minutes - (day * 24 * 60);
            int hour = (int)Math.Floor(rem / 60.0);
            int min = (rem - (hour * 60)) % 60;
            // Only a leading "00:" day field is removed. For example, 130 minutes gives
            // "00:02:10", which becomes "02:10", while a one-day value keeps its "01:" prefix.
            return Regex.Replace(string.Format("{0}:{1}:{2}", day.ToString("D2"), hour.ToString("D2"), min.ToString("D2")), "^00:", "");
        }

        public static decimal HHHHMMSSToMinutes(string range)
        {
            /**
             * Input: 04:39:31   (HHHH:MM:SS)
             *          OR
             *        03:01.00   (MM:SS)  # this means 03 minutes then 01 00/100 of a second
             */
            // remove .00
            // 02:02:51.00
            range = range.Replace(".00", "");
            var parts = range.Split(":");

            decimal minutes = 0;

            // Example: "04:39:31" gives 240 + 39 + round(31/60, 2) = 279.52 minutes.
            if (parts.Length == 3)
            {
                minutes += (Int32.Parse(parts[0]) * 60);
                minutes += Int32.Parse(parts[1]);

                decimal seconds = (Int32.Parse(parts[2]) / 60m);
                minutes += Math.Round(seconds, 2);
            }
            else if (parts.Length == 2)
            {
                minutes += Int32.Parse(parts[0]);
                minutes += (Int32.Parse(parts[1]) / 60);
            }

            return minutes;
        }

        public static decimal HHHHMMSSToHours(string range)
        {
            /**
             * Input: 04:39:31   (HHHH:MM:SS)
             *          OR
             *        03:01.00   (MM:SS)  # this means 03 minutes then 01 00/100 of a second
             */
            decimal minutes = HHHHMMSSToMinutes(range);

            decimal hours = minutes / 60;

            // Rounding happens after the minute total has already been rounded. For example,
            // 279.52 / 60 = 4.6586..., which becomes 4.66.
            return Math.Round(hours, 2);
        }

        /// <summary>
        /// The bytes are read as hex text and every non-digit character is removed, so A to F
        /// nibbles vanish. The remaining digits are read as DDMM.MMMM scaled by 10000. Example:
        /// "12345678" gives 1234.5678, which becomes 12 degrees plus 34.5678/60 = 12.57613.
        /// </summary>
        public static decimal getLatitude(byte[] latitude)
        {
            Regex regexObj = new Regex(@"[^\d]");
            string lat = System.BitConverter.ToString(latitude).Replace("-", "");
            lat = regexObj.Replace(lat, "");

            decimal latVal = decimal.Parse(lat) / 10000;
            decimal latDegrees = Math.Floor(latVal / 100);
            decimal latMins = latVal % 100;


            return latDegrees + (Math.Round(latMins / 60, 5));
        }

        public static decimal getLongitude(byte[] longitude)
        {
            Regex regexObj = new Regex(@"[^\d]");
            string log = System.BitConverter.ToString(longitude).Replace("-", "");

            // The final hex character is cut before digits are filtered. Example: "1234500000"
            // becomes "123450000", which is 12345.0000, so 123 degrees plus 45/60 = 123.75.
            log = log.Substring(0, log.Length - 1);

            log = regexObj.Replace(log, "");

            decimal logVal = decimal.Parse(log) / 10000;
            decimal logDegrees = Math.Floor(logVal / 100);
            decimal logMins = logVal % 100;

            return logDegrees + Math.Round(logMins / 60, 5);
        }

        /// <summary>
        /// Takes a decimal DDMM.MMMMM string; null or empty gives 0. Example: "4807.038" gives 48 +
        /// 7.038/60 = 48.1173.
        /// </summary>
        public static decimal getElraTraG20Latiude(string DDMM_MMMMM)
        {
            if (String.IsNullOrEmpty(DDMM_MMMMM))
                return 0.0m;
            decimal latVal = decimal.Parse(DDMM_MMMMM);
            decimal latDegrees = Math.Floor(latVal / 100);
            decimal latMins = latVal % 100;


            return latDegrees + (Math.Round(latMins / 60, 5));
        }

        /// <summary>
        /// Same split as the latitude helper, with three degree digits. Example: "01131.000" gives
        /// 11 + 31/60 = 11.51667.
        /// </summary>
        public static decimal getElraTraG20Longitude(string DDDMM_MMMMM)
        {
            if (String.IsNullOrEmpty(DDDMM_MMMMM))
                return 0.0m;
            decimal logVal = decimal.Parse(DDDMM_MMMMM);
            decimal logDegrees = Math.Floor(logVal / 100);
            decimal logMins = logVal % 100;

            return logDegrees + Math.Round(logMins / 60, 5);
        }

        public static DateTime getDateTimeObject(byte[] datetime)
        {
            string dateTimeHex = BytesToHex(datetime);
            string secs = dateTimeHex.Substring(0, 2);
            string mins = dateTimeHex.Substring(2, 2);
            string years = "20" + dateTimeHex.Substring(4, 2);
            string months = dateTimeHex.Substring(6, 2);
            string days = dateTimeHex.Substring(8, 2);
            string hours = dateTimeHex.Substring(10, 2);

            string dateString = "{0}-{1}-{2} {3}:{4}:{5}";

            dateString = string.Format(dateString, years, mins, secs, months, days, hours);

            return DateTime.Parse(dateString);
        }

        /// <summary>
        /// Rhumb-line bearing on the Mercator projection: dPhi is the difference in stretched
        /// latitude. When the longitude difference exceeds 180 degrees, it is wrapped so the
        /// shorter way round is used. The result is in degrees, 0 to 360.
        /// </summary>
        public static double DegreeBearing(
            double lat1, double lon1,
            double lat2, double lon2)
        {
            var dLon = ToRad(lon2 - lon1);
            var dPhi = Math.Log(
                Math.Tan(ToRad(lat2) / 2 + Math.PI / 4) / Math.Tan(ToRad(lat1) / 2 + Math.PI / 4));
            if (Math.Abs(dLon) > Math.PI)
            {
                dLon = dLon > 0 ? -(2 * Math.PI - dLon) : (2 * Math.PI + dLon);
            }
            return ToBearing(Math.Atan2(dLon, dPhi));
        }

        public static double ToRad(double degrees)
        {
            return degrees * (Math.PI / 180);
        }

        public static double ToDegrees(double radians)
        {
            return radians * 180 / Math.PI;
        }

        /// <summary>
        /// Adding 360 before the modulo turns the -180..180 output of Atan2 into 0..360; for
        /// example, -90 becomes 270.
        /// </summary>
        public static double ToBearing(double radians)
        {
            // convert radians to degrees (as bearing: 0...360)
            return (ToDegrees(radians) + 360) % 360;
        }

        /// <summary>
        /// Null or empty ids give null. An id unknown to the tz database makes the indexer throw,
        /// and that error is rethrown as a plain Exception whose message names the cause.
        /// </summary>
        public static DateTimeZone GetDateTimeZoneProvider(string timeZoneId)
        {
            if (string.IsNullOrEmpty(timeZoneId)) return null;

            DateTimeZone timeZoneInfo = null;

            try
            {
                timeZoneInfo = DateTimeZoneProviders.Tzdb[timeZoneId];
            }
            catch (Exception e)
            {
                throw new System.Exception("Timezone not supported: " + e.Message);
            }
            return timeZoneInfo;
        }

        /// <summary>
        /// The device's own zone is used when it is given; otherwise defaultTimeZone is used.
        /// </summary>
        public static DateTime ConvertLocalToUtc(DateTime dateTime, string timeZone, string defaultTimeZone)
        {
            if (!string.IsNullOrEmpty(timeZone))
                return ConvertLocalToUtc(dateTime, timeZone);
            return ConvertLocalToUtc(dateTime, defaultTimeZone);
        }

        public static DateTime ConvertLocalToUtc(DateTime dateTime, string timeZone)
        {
            if (dateTime.Kind == DateTimeKind.Local)
                return dateTime;

            DateTimeZone timeZoneInfo = DateTimeZoneProviders.Tzdb[timeZone];
            LocalDateTime localDateTime = LocalDateTime.FromDateTime(dateTime);
            // Lenient mapping means an ambiguous local time takes the earlier offset, and a time
            // inside a spring-forward gap is moved forward by the length of the gap instead of
            // throwing.
            ZonedDateTime zonedTimezone = localDateTime.InZoneLeniently(timeZoneInfo);
            DateTime utcDateTime = zonedTimezone.ToInstant().InUtc().ToDateTimeUtc();
            return utcDateTime;
        }

        public static DateTime ConvertUtcToLocal(DateTime utc, string timeZone, string defaultTimeZone)
        {
            if (!string.IsNullOrEmpty(timeZone))
                return ConvertUtcToLocal(utc, timeZone);
            return ConvertUtcToLocal(utc, defaultTimeZone);
        }

        public static DateTime ConvertUtcToLocal(DateTime utc, string timeZone)
        {
            DateTimeZone timeZoneInfo = GetDateTimeZoneProvider(timeZone);
            // Instant.FromDateTimeUtc requires a DateTime whose Kind is Utc. The result carries
            // the zone's wall-clock time with Kind Unspecified.
            return Instant.FromDateTimeUtc(utc).InZone(timeZoneInfo).ToDateTimeUnspecified();
        }

        public static DateTime GetUtcdateTime(DateTime dt, TimeZoneInfo tzi)
        {
            // Resetting the Kind makes ConvertTimeToUtc read the value as wall-clock time in tzi.
            // A Local or Utc kind that disagrees with tzi would make it throw.
            dt = DateTime.SpecifyKind(dt, DateTimeKind.Unspecified);
            return TimeZoneInfo.ConvertTimeToUtc(dt, tzi);
        }

        /// <summary>
        /// Uses 24-hour time with no offset or fraction, for example "yyyy-MM-dd 14:05:09".
        /// </summary>
        public static string DateTimeToServerString(DateTime dt)
        {
            return dt.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Parses a year-less Tramigo timestamp and then, if parsing succeeded, corrects the year
        /// for a December value read in January.
        /// </summary>
        public static Nullable<DateTime> GetTramigoTimestampFix(string timestampStr)
        {
            Nullable<DateTime> temp = GetTramigoTimestamp(timestampStr);

            if (temp != null)
                temp = YearChangeDateTimeFix(temp);

            return temp;
        }

        public static DateTime? GetTramigoTimestamp(string timestampStr)
        {
            Match match = Helper._rgxTramigoTimestamp.Match(timestampStr);

            if (match.Success)
            {
                // Timestamps without seconds get "00", so the text always matches the fixed
                // HH:mm:ss pattern. For example, "09:57 Dec 31" becomes "09:57:00 Dec 31".
                string seconds = (string.IsNullOrEmpty(match.Groups["seconds"].ToString())) ? "00" : match.Groups["seconds"].ToString();

                DateTime date;
                // The exact format needs two-digit hours, minutes and seconds and an English month
                // abbreviation. Because the text has no year, the parse fills in the current year.
                // Any mismatch gives null rather than an exception.
                if (DateTime.TryParseExact(
                    string.Format(STRING_FORMAT_TRAMIGO_TIMESTAMP,
                        match.Groups["hours"],
                        match.Groups["minutes"],
                        seconds,
                        match.Groups["month"],
                        match.Groups["day"]
                    ),
                    FORMAT_TRAMIGO_TIMESTAMP,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out date
                ))
                {
                    return date;
                }
            }

            return null;
        }

        public static Nullable<DateTime> YearChangeDateTimeFix(DateTime? dt)
        {
            if (!dt.HasValue) return null;
            // timestamp mapped is later than Now so this means that the data is up to last year
            // because the tramigo timestamp does not have year. Eg. 09:57 Dec 31
            if (dt.Value > DateTime.Now)
            {
                // Only a December value seen in January is moved back a year; a future value in
                // any other month is returned unchanged. The rebuilt value has zero milliseconds
                // and Kind Unspecified.
                if ((dt.Value.Month == 12) && (DateTime.Now.Month == 1))
                {
                    return new DateTime(
                        DateTime.Now.Year - 1,
                        dt.Value.Month,
                        dt.Value.Day,
                        dt.Value.Hour,
                        dt.Value.Minute,
                        dt.Value.Second,
                        0);
                }
            }
            return dt;
        }

        /// <summary>
        /// False for a null report, for latitude and longitude both empty, or for both equal to "0"
        /// after trimming. If only one of them is empty, the report still counts as having a
        /// location.
        /// </summary>
        public static bool MainReportHasLocation(MainReport mr)
        {
            if (mr == null) return false;
            bool areEmpty = string.IsNullOrEmpty(mr.Latitude) && string.IsNullOrEmpty(mr.Longitude);
            bool isBothZero = (mr.Latitude?.Trim() == "0" && mr.Longitude?.Trim() == "0");

            if (areEmpty || isBothZero)
                return false;

            return true;
        }

        public static int countCommas(string text)
        {
            return text.Count(s => s == ',');
        }

        public static string getFormattedImei(string imei, EDeviceType deviceType)
        {
            // For Tramigo devices, only the last 8 characters of a longer IMEI are kept. Any
            // result shorter than 8 is left-padded with zeros. Example: "123456789012345" gives
            // "89012345", and "1234" gives "00001234".
            string retStr = Helper.isTramigoDevice(deviceType) && imei.Length > 8 ? imei.Substring(imei.Length - 8) : imei;
            if (retStr.Length < 8)
            {
                retStr = retStr.PadLeft(8, '0');
            }
            return retStr;
        }

        public static bool isTramigoDevice(EDeviceType deviceType)
        {
            return deviceType == EDeviceType.TRAMIGO_TK05 ||
                    deviceType == EDeviceType.TRAMIGO_T37 ||
                    deviceType == EDeviceType.TRAMIGO_T22_T55 ||
                    deviceType == EDeviceType.TRAMIGO_OBD_OLD ||
                    deviceType == EDeviceType.TRAMIGO_T22_T55_CANBUS ||
                    deviceType == EDeviceType.TRAMIGO_TK233_CANBUS ||
                    deviceType == EDeviceType.TRAMIGO_TK05_CANBUS;
        }

        /// <summary>
        /// Counts zero bytes anywhere in the input, not only consecutive ones. It returns true as
        /// soon as 8 are seen, so the whole array is not always scanned.
        /// </summary>
        public static bool HasNulBytes(byte[] input)
        {
            var nulByteThreshhold = 8;

            var nulByteCounter = 0;
            foreach (var iByte in input)
            {
                if (iByte == 0x0000) nulByteCounter += 1;

                if (nulByteCounter >= nulByteThreshhold) return true;
            }
            return false;
        }

        /// <summary>
        /// The seconds are counted from midnight UTC on 1 January of the given year. For example,
        /// 86400 gives 2 January at 00:00 UTC.
        /// </summary>
        public static DateTime YearSecondsToDateTimeUtc(int year, int seconds)
        {
            DateTime datetime = new DateTime(year, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            datetime = datetime.AddSeconds(seconds);
            return datetime;
        }

        public static string CleanStringNullBytes(string str)
        {
            str = str.Replace("\0", string.Empty);
            return str;
        }

        /// <summary>
        /// Null characters are removed first, and the rest is re-encoded as UTF-8. The decoder then
        /// steps past leading chunks whose first decoded character is the replacement character
        /// U+FFFD. It stops at the first chunk that yields another character or when the decoder
        /// reports completion, and the remaining bytes are decoded back into a string.
        /// </summary>
        public static string ClearInvalidByteSequence(string str)
        {
            //// Validate input byte "0" - The Dao ignores bytes
            str = CleanStringNullBytes(str);

            var encoding = System.Text.Encoding.UTF8;
            var span = new ReadOnlySpan<byte>(encoding.GetBytes(str));
            var slice = span.Slice(0);
            var decoder = encoding.GetDecoder();
            // Two chars are enough for one decoded code point, including a surrogate pair, which
            // is all the check after each Convert needs.
            Span<char> output = stackalloc char[2];
            int totalBytesUsed = 0;

            while (totalBytesUsed < slice.Length)
            {
                decoder.Convert(slice.Slice(totalBytesUsed), output, false, out int bytesUsed, out int charsUsed, out bool completed);

                if (completed || (charsUsed > 0 && output[0] != '\uFFFD'))
                {
                    break;
                }

                totalBytesUsed += bytesUsed;
            }
            return encoding.GetString(slice.Slice(totalBytesUsed));
        }

        public static string JObjectToJson(Newtonsoft.Json.Linq.JObject o)
        {
            var settings = new Newtonsoft.Json.JsonSerializerSettings
            {
                ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore
            };
            // Compact output; reference loops are skipped rather than raising an error.
            return Newtonsoft.Json.JsonConvert.SerializeObject(o, Newtonsoft.Json.Formatting.None, settings);
        }

        /// <summary>
        /// Cleans only the first report core found, in the order main, trip, info, CAN bus. A main
        /// core with an empty landmark does not stop the search, so a trip, info or CAN bus core
        /// can still be cleaned.
        /// </summary>
        public static void ClearLrInvalidByteSequence(LocationReport lr)
        {
            if (lr.MainReportCore != null && !string.IsNullOrEmpty(lr.MainReportCore.Landmark))
            {
                lr.MainReportCore.Landmark = ClearInvalidByteSequence(lr.MainReportCore.Landmark);
                return;
            }
            else if (lr.TripReportCore != null)
            {
                if (!string.IsNullOrEmpty(lr.TripReportCore.Start_Landmark))
                {
                    lr.TripReportCore.Start_Landmark = ClearInvalidByteSequence(lr.TripReportCore.Start_Landmark);
                }

                if (!string.IsNullOrEmpty(lr.TripReportCore.End_Landmark))
                {
                    lr.TripReportCore.End_Landmark = ClearInvalidByteSequence(lr.TripReportCore.End_Landmark);
                }

                return;
            }
            else if (lr.InfoReportCore != null)
            {
                if (!string.IsNullOrEmpty(lr.InfoReportCore.Info_Details))
                {
                    lr.InfoReportCore.Info_Details = ClearInvalidByteSequence(lr.InfoReportCore.Info_Details);
                }

                return;
            }
            else if (lr.CanbusReportCore != null)
            {
                if (!string.IsNullOrEmpty(lr.CanbusReportCore.Info_Details))
                {
                    lr.CanbusReportCore.Info_Details = ClearInvalidByteSequence(lr.CanbusReportCore.Info_Details);
                }

                return;
            };
        }

        /// <summary>
        /// Accepts only accessory numbers 1 to 6.
        /// </summary>
        public static bool IsValidAccessoryNumber(byte accessoryNumber)
        {
            return accessoryNumber == 0x01 ||
               accessoryNumber == 0x02 ||
               accessoryNumber == 0x03 ||
               accessoryNumber == 0x04 ||
               accessoryNumber == 0x05 ||
               accessoryNumber == 0x06;
        }

        public static int byteToSignedInt(byte b)
        {
            // Reads the byte as two's complement. For example, 200 becomes 200 - 256 = -56, while
            // 0 to 127 are returned as they are.
            return (b < 128) ? b : b - 256;
        }



    }
}
