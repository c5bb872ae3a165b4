/*
 * Pulls values out of Tramigo legacy device messages and builds the acknowledgements sent back to
 * the device. The coordinate and driver helpers copy what they find from the payload text or a
 * prior regex match onto a dynamic record `c`. The public analog getters each take a whole setup
 * message and apply the same gate before running their own class-level regex: the first comma
 * token must carry the analog report header, and the second token must start with one of the
 * field's header prefixes. `GetAck` parses the packet header first, then picks a ping or a
 * sequence reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;


namespace QuariVan
{
    public partial class TramigoLegacyProcessor : TramigoProcessor
    {
        /// <summary>
        /// Keeps only comma tokens that contain a dot and are at least 7 characters long, counted
        /// before trimming, and that parse as en-US decimals. For example, "3.14159" is kept, while
        /// "1.5" and "100" are skipped. `OtherInfo` is written only when exactly 2 or 4 such
        /// numbers are found; any other count leaves it unchanged.
        /// </summary>
        private static void getInfoCoordinates(byte[] bytes, TramigoProcessedData dest, dynamic c)
        {
            string[] tokens = dest.PayloadString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            List<decimal> decNums = new List<decimal>();
            foreach (string s in tokens)
            {
                if (s.Contains('.') && s.Length >= 7)
                {
                    decimal d;
                    if (decimal.TryParse(s.Trim(), NumberStyles.Any, CultureInfo.CreateSpecificCulture("en-US"), out d))
                    {
                        decNums.Add(d);
                    }
                }
            }

            if (decNums.Count == 2)
            {
                c.OtherInfo = decNums[0].ToString() + "," + decNums[1].ToString();
            }
            else if (decNums.Count == 4)
            {
                c.OtherInfo = decNums[0].ToString() + "," + decNums[1].ToString() + "," + decNums[2].ToString() + "," + decNums[3].ToString();
            }
        }


        /// <summary>
        /// Runs `_rgxDriver` over the `DriverInfo` capture of `m` and copies `DriverID` and
        /// `DriverName` onto `c`. If `_rgxDriver` does not match, `c` is left untouched. A named
        /// group that took no part in the match has an empty Value, so the matching field can be
        /// set to "".
        /// </summary>
        private static void getInfoDriverDetails(byte[] bytes, TramigoProcessedData dest, dynamic c, Match m)
        {
            if (m.Groups["DriverInfo"] == null)
            {
                return;
            }

            string sDriverInfo = m.Groups["DriverInfo"].Value;
            Match m2 = _rgxDriver.Match(sDriverInfo);

            if (m2.Success)
            {
                if (m2.Groups["DriverID"] != null)
                {
                    c.DriverID = m2.Groups["DriverID"].Value;
                }
                if (m2.Groups["DriverName"] != null)
                {
                    c.DriverName = m2.Groups["DriverName"].Value;
                }
            }
        }

        /// <summary>
        /// Same extraction as `getInfoDriverDetails`, written as nested checks instead of an early
        /// return.
        /// </summary>
        private static void getTripDriverDetails(byte[] bytes, TramigoProcessedData dest, dynamic c, Match m)
        {
            if (m.Groups["DriverInfo"] != null)
            {
                string sDriverInfo = m.Groups["DriverInfo"].Value;
                Match m2 = _rgxDriver.Match(sDriverInfo);

                if (m2.Success)
                {
                    if (m2.Groups["DriverID"] != null)
                    {
                        c.DriverID = m2.Groups["DriverID"].Value;
                    }
                    if (m2.Groups["DriverName"] != null)
                    {
                        c.DriverName = m2.Groups["DriverName"].Value;
                    }
                }
            }
        }

        /// <summary>
        /// Only the text after the last ':' in the first comma token is lowercased and searched.
        /// For "id:Foo,x", that text is "foo". A null message throws.
        /// </summary>
        public static bool IsAnalogSetupMessage(string sMessage)
        {
            var tokens = sMessage.Split(',');
            if (tokens.Length == 0)
                return false;

            return tokens[0].Split(':').LastOrDefault().ToLower().Contains(ANALOG_REPORT_HEADER);
        }

        /// <summary>
        /// The second comma token is trimmed and lowercased, and `headers` is a '|'-separated list
        /// of prefixes. The prefixes are not lowercased, so only lowercase prefixes can match. An
        /// empty entry, as in "a||b", matches any token.
        /// </summary>
        private static bool startsWithHeader(string[] analogKeyValues, string headers)
        {
            if (analogKeyValues.Length < 2)
                return false;

            string token = analogKeyValues[1].Trim().ToLower();
            return headers.Split('|').Any(h => token.StartsWith(h, StringComparison.InvariantCulture));
        }

        /// <summary>
        /// Returns null when the message is not an analog setup message or the list pattern fails.
        /// Otherwise it returns every repetition captured by the `AnalogData` group, with commas
        /// and spaces trimmed from both ends. If that group captured nothing, the list is empty.
        /// </summary>
        public static List<string> GetAnalogCalibrationMap(string sMessage)
        {
            if (!IsAnalogSetupMessage(sMessage))
                return null;

            List<string> analogMaps = new List<string>();
            Match m = _rgxAnalogListReport.Match(sMessage);
            if (!m.Success)
                return null;

            var analogMapCaptures = m.Groups["AnalogData"].Captures;
            foreach (var ss in analogMapCaptures)
            {
                string v = ((Capture)ss).Value;
                analogMaps.Add(v.Trim(new char[] { ',', ' ' }));
            }

            return analogMaps;
        }

        /// <summary>
        /// Returns null when either gate fails, or when the `MinVoltage` group is empty or does not
        /// parse as a double in the current culture. If the regex itself does not match, the result
        /// is 0, not null.
        /// </summary>
        public static double? GetAnalogMinVoltage(string sMessage)
        {
            string[] analogKeyValues = sMessage.Split(',');
            if (!IsAnalogSetupMessage(sMessage))
                return null;

            if (!startsWithHeader(analogKeyValues, ANALOG_MIN_VOLTAGE_REPORT_HEADER))
                return null;

            Match m = _rgxAnalogMinVoltageReport.Match(sMessage);
            double minVoltage = 0;
            if (m.Success)
            {
                string sMinVoltage = m.Groups["MinVoltage"].Value;
                if (string.IsNullOrEmpty(sMinVoltage))
                {
                    return null;
                }

                if (!double.TryParse(sMinVoltage, out minVoltage))
                {
                    return null;
                }
            }
            return minVoltage;
        }

        /// <summary>
        /// Follows the same gates and parsing as `GetAnalogMinVoltage`, using the max-voltage
        /// header list, pattern and group. It also returns 0 when the pattern does not match.
        /// </summary>
        public static double? GetAnalogMaxVoltage(string sMessage)
        {
            string[] analogKeyValues = sMessage.Split(',');
            if (!IsAnalogSetupMessage(sMessage))
                return null;

            if (!startsWithHeader(analogKeyValues, ANALOG_MAX_VOLTAGE_REPORT_HEADER))
                return null;

            Match m = _rgxAnalogMaxVoltageReport.Match(sMessage);
            double maxVoltage = 0;
            if (m.Success)
            {
                string sMaxVoltage = m.Groups["MaxVoltage"].Value;
                if (string.IsNullOrEmpty(sMaxVoltage))
                {
                    return null;
                }

                if (!double.TryParse(sMaxVoltage, out maxVoltage))
                {
                    return null;
                }
            }
            return maxVoltage;
        }

        /// <summary>
        /// Follows the same gate, parse and 0-on-no-match steps as the voltage getters, with the
        /// min-range header list and pattern.
        /// </summary>
        public static double? GetAnalogMinRange(string sMessage)
        {
            string[] analogKeyValues = sMessage.Split(',');
            if (!IsAnalogSetupMessage(sMessage))
                return null;

            if (!startsWithHeader(analogKeyValues, ANALOG_MIN_RANGE_REPORT_HEADER))
                return null;

            Match m = _rgxAnalogMinRangeReport.Match(sMessage);
            double minRange = 0;
            if (m.Success)
            {
                string sMaxRange = m.Groups["MaxRange"].Value;
                if (string.IsNullOrEmpty(sMaxRange))
                {
                    return null;
                }

                if (!double.TryParse(sMaxRange, out minRange))
                {
                    return null;
                }
            }
            return minRange;
        }

        /// <summary>
        /// Follows the same gate, parse and 0-on-no-match steps as the voltage getters, with the
        /// max-range header list and pattern.
        /// </summary>
        public static double? GetAnalogMaxRange(string sMessage)
        {
            string[] analogKeyValues = sMessage.Split(',');
            if (!IsAnalogSetupMessage(sMessage))
                return null;

            if (!startsWithHeader(analogKeyValues, ANALOG_MAX_RANGE_REPORT_HEADER))
                return null;

            Match m = _rgxAnalogMaxRangeReport.Match(sMessage);
            double maxRange = 0;
            if (m.Success)
            {
                string sMaxRange = m.Groups["MaxRange"].Value;
                if (string.IsNullOrEmpty(sMaxRange))
                {
                    return null;
                }

                if (!double.TryParse(sMaxRange, out maxRange))
                {
                    return null;
                }
            }
            return maxRange;
        }

        /// <summary>
        /// Unlike the numeric getters, this returns null when the pattern does not match. Otherwise
        /// it returns the `Unit` group text as captured, without trimming.
        /// </summary>
        public static string GetAnalogUnit(string sMessage)
        {
            string[] analogKeyValues = sMessage.Split(',');
            if (!IsAnalogSetupMessage(sMessage))
                return null;

            if (!startsWithHeader(analogKeyValues, ANALOG_UNIT_REPORT_HEADER))
                return null;

            Match m = _rgxAnalogUnitReport.Match(sMessage);
            string unit = null;
            if (m.Success)
            {
                unit = m.Groups["Unit"].Value;
                if (string.IsNullOrEmpty(unit))
                {
                    return null;
                }
            }
            return unit;
        }

        /// <summary>
        /// Returns null only when the decoded text is empty. Otherwise it returns the match, which
        /// may be unsuccessful, so callers must check both null and `Success`. ASCII decoding turns
        /// bytes above 127 into '?'.
        /// </summary>
        public static Match ParseLTFRBMessage(byte[] data)
        {
            string received = Encoding.ASCII.GetString(data);
            Match m = null;
            if (!string.IsNullOrEmpty(received))
            {
                m = _rgxLtfrbReport.Match(received);
            }
            return m;
        }

        public static int GetExpectedPacketLength(byte[] data)
        {
            //get the length 
            byte[] lengthBytes = new byte[2];
            // Bytes 6 and 7 hold the length. `BlockCopy` throws if `data` is shorter than 8 bytes.
            Buffer.BlockCopy(data, 6, lengthBytes, 0, 2);
            // Uses the machine's byte order: on little-endian hardware, 0x2C then 0x01 gives 300.
            // Values of 0x8000 and above come out negative.
            return BitConverter.ToInt16(lengthBytes, 0);
        }

        public static byte[] GetAck(byte[] data)
        {
            //take packet out
            TramigoProcessedData procData = new TramigoProcessedData();

            // The header must be processed into `procData` before `NeedsAck` and `PayloadString`
            // can be read.
            ProcessHeader(data, procData);

            if (!procData.NeedsAck())
            {
                // A null result means no reply should be sent.
                return null;
            }

            byte[] ack;
            // A ping payload gets the fixed ping reply, and every other payload is acknowledged by
            // its sequence number.
            if (isPing(procData.PayloadString))
            {
                ack = GetAckPing(procData);
            }
            else
            {
                ack = GetAckSequence(procData);
            }

            return ack;
        }

        public static byte[] GetAckSequence(TramigoProcessedData processed)
        {
            // For sequence number 42, this sends "gprs,ack,42", converted to bytes by
            // `Helper.StringToBytes`.
            return Helper.StringToBytes("gprs,ack," + processed.SequenceNumber.ToString());
        }

        public static byte[] GetAckPing(TramigoProcessedData processed)
        {
            // The reply is the same for every ping; `processed` is not read.
            return Helper.StringToBytes("gprs,ack,ping");
        }
    }
}
