/*
 * Turns ASCII tracker messages into ElraTraG0ProcessedData objects. Each path first turns the
 * received bytes into ASCII and matches the header pattern, which fills in SupplierName, IMEI and
 * Command. ProcessData then branches on Command to a content parser. That parser matches its own
 * pattern and stores the fields on a dynamic ExpandoObject assigned to ContentObject. The public
 * entry points catch every exception, log it and return null. The helpers processCommonFields and
 * processEquStatus fill in the shared GPS and status fields.
 */
using NLog;
using System;

using System.Dynamic;
using System.Text.RegularExpressions;

namespace QuariVan
{
	/// <summary>
	/// The parsing logic is static; the instance members only wrap it to meet the processor
	/// interfaces.
	/// </summary>
	public class ElraTraG0Processor : TMProcessor, IProcessor<ElraTraG0ProcessedData>
	{
        private static ILogger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Only the raw bytes are passed on, so the input is parsed again through the byte
        /// constructor, with no client attached.
        /// </summary>
        public override ElraTraG0ProcessedData Process(TMClientReceivedData data)
        {
            return ProcessData(data.Data);
        }

        /// <summary>
        /// Yields null when the header does not match or parsing throws, because ProcessHeader
        /// returns null in both cases.
        /// </summary>
        public String GetImei(TMClientReceivedData data)
        {
            return ProcessHeader(data)?.IMEI;
        }

        /// <summary>
        /// Parses only the header and never the content, so ContentObject stays unset on the
        /// result.
        /// </summary>
        public ElraTraG0ProcessedData ProcessHeader(TMClientReceivedData data)
        {
            try
            {
                // The as-cast yields null for other subclasses, and those are rewrapped by the
                // constructor below.
                ElraTraG0ReceivedData receivedData = data as ElraTraG0ReceivedData;
                if (!(data is ElraTraG0ReceivedData))
                    receivedData = new ElraTraG0ReceivedData(data);

                var dest = new ElraTraG0ProcessedData();
                processHeader(receivedData, dest);

                return dest;
            }
            catch (Exception ex)
            {
                // The error is logged and the method falls through to return null, so callers must
                // check for null rather than catch.
                logger.Error("Error processing header");
                logger.Error(ex.Message);
                logger.Error(ex.StackTrace);
            }
            return null;
        }

        public static ElraTraG0ProcessedData ProcessData(byte[] data)
        {
            // The client is passed as null because only the bytes are read here.
            return ProcessData(new ElraTraG0ReceivedData((ITMClient)null, data));
        }

        /// <summary>
        /// The header must be parsed before the content, because processContent branches on
        /// dest.Command, which processHeader sets.
        /// </summary>
        public static ElraTraG0ProcessedData ProcessData(ElraTraG0ReceivedData data)
        {
            try
            {
                var dest = new ElraTraG0ProcessedData();
                processHeader(data, dest);
                // When a content pattern does not match, no exception is raised and ContentObject
                // is simply left unset.
                processContent(data, dest);

                return dest;
            }
            catch (Exception ex)
            {
                logger.Error("Error processing data");
                logger.Error(ex.Message);
                logger.Error(ex.StackTrace);
            }
            return null;
        }

        private static void processHeader(ElraTraG0ReceivedData data, ElraTraG0ProcessedData dest)
        {
            // The whole message is converted and matched here, and each content parser converts it
            // again on its own.
            var ascii = data.ToASCII();
            var m = ElraTraG0Constants.RgxHeader.Match(ascii);
            if (m.Success)
            {
                dest.SupplierName = m.Groups["SupplierName"].ToString();
                dest.IMEI = m.Groups["IMEI"].ToString();
                dest.Command = m.Groups["Command"].ToString();
            }
            else
            {
                // Throwing here is the only way a bad header ends the parse, and the public
                // wrappers turn it into a null result.
                throw new Exception("Invalid header");
            }
        }

        private static void processContent(ElraTraG0ReceivedData data, ElraTraG0ProcessedData dest)
        {
            // Commands are compared exactly and case-sensitively, and any unlisted command leaves
            // ContentObject untouched.
            if (dest.Command == "HTBT")
            {
                processHeartBeat(data, dest);
            }
            else if (dest.Command == "V0")
            {
                // The V0 and V5 branches only write a log entry and set no content.
                logger.Info("login");
            }
            else if (dest.Command == "V1")
            {
                logger.Info("v1");
                processV1(data, dest);
            }
            else if (dest.Command == "V2")
            {
                logger.Info("v2");
                processV2(data, dest);
            }
            else if (dest.Command == "V3")
            {
                logger.Info("v3");
                processV3(data, dest);
            }
            else if (dest.Command == "V4")
            {
                logger.Info("v4");
                processV4(data, dest);
            }
            else if (dest.Command == "V5")
            {
                logger.Info("v5");
            }
        }

        private static void processHeartBeat(ElraTraG0ReceivedData data, ElraTraG0ProcessedData dest)
        {
            Match m = null;
            var ascii = data.ToASCII();
            // The plain heartbeat pattern is tried first and ends with no content object. The G200
            // pattern is tried only when the first one fails, so a message matching both carries
            // no battery value.
            m = ElraTraG0Constants.RgxHeartbeatData.Match(ascii);
            if (m.Success)
            {
                return;
            }
            m = ElraTraG0Constants.RgxHeartbeatDataG200.Match(ascii);
            if (m.Success)
            {
                dynamic obj = new ExpandoObject();
                obj.BatteryStr = m.Groups["BatPercent"].ToString();
                // BatteryPercentage exists on the expando only when parsing succeeds, so readers
                // must test whether the member is present.
                if (Double.TryParse(obj.BatteryStr, out double battery))
                {
                    obj.BatteryPercentage = battery;
                }
                dest.ContentObject = obj;
            }
        }

        private static void processLogin(ElraTraG0ReceivedData data, ElraTraG0ProcessedData dest)
        {
            var ascii = data.ToASCII();
            var m = ElraTraG0Constants.RgxLoginData.Match(ascii);
            if (m.Success)
            {
            }
        }

        /// <summary>
        /// Writes the raw strings and derived values onto c, which must accept new members at run
        /// time, as an ExpandoObject does.
        /// </summary>
        private static void processCommonFields(Match m, dynamic c)
        {
            c.HHMMSSStr = m.Groups["HHMMSS"].ToString();
            c.LatitudeStr = m.Groups["Latitude"].ToString();
            c.Latitude = Helper.getElraTraG20Latiude(c.LatitudeStr);

            c.DStr = m.Groups["D"].ToString();
            // The hemisphere letter sets the sign, so a latitude of 12.5 with "S" becomes -12.5.
            if (c.DStr == "S")
            {
                c.Latitude = -1 * c.Latitude;
            }

            c.LongitudeStr = m.Groups["Longitude"].ToString();
            c.Longitude = Helper.getElraTraG20Longitude(c.LongitudeStr);

            c.GStr = m.Groups["G"].ToString();
            if (c.GStr == "W")
            {
                c.Longitude = -1 * c.Longitude;
            }

            c.SpeedStr = m.Groups["Speed"].ToString();
            if (Double.TryParse(c.SpeedStr, out double speed))
            {
                // Knots times 1.852 gives km/h; for example, 10 knots becomes 18.52 after rounding
                // to two places.
                speed = speed * 1.852;
                speed = Math.Round(speed, 2);
                c.SpeedKph = speed; // knots -> km/h
            }

            c.DirectionStr = m.Groups["Direction"].ToString();
            if (Decimal.TryParse(c.DirectionStr, out decimal direction))
            {
                // Convert.ToInt32 on a decimal rounds half to even, so 44.5 becomes 44 and 45.5
                // becomes 46.
                c.DirectionDeg = Convert.ToInt32(direction);
                c.DirectionWord = Helper.degreeToDirection(c.DirectionDeg);
            }

            c.DDMMYYStr = m.Groups["DDMMYY"].ToString();
            processEquStatus(m, c);
            // The date string comes first, then the time, giving DDMMYYHHMMSS. UtcDateTimeObject
            // is set only when that string is valid.
            string str = c.DDMMYYStr + c.HHMMSSStr;
            if (Helper.IsValidDDMMYYHHMMSS(str))
            {
                c.UtcDateTimeObject = Helper.DDMMYYHHMMSSToDateTime(str, DateTimeKind.Utc);
            }
        }

        private static void processEquStatus(Match m, dynamic c)
        {
            // EquStatus is an optional group; when it is not captured, no EquStatus members are
            // added.
            if (m.Groups["EquStatus"].Success)
            {
                c.EquStatusStr = m.Groups["EquStatus"].ToString();
                byte[] bytes = Helper.HexToBytes(c.EquStatusStr);
                // Exactly four bytes are required; with any other length, EquStatusStr is kept but
                // none of the flags are set.
                if (bytes.Length != 4)
                {
                    return;
                }
                // The logic is inverted: 0x10 set in the first byte gives false, and a clear bit
                // gives true.
                c.EquStatus_PowerCutAlarm = (bytes[0] & 0x10) > 0 ? false : true;
                var b2 = (byte)bytes[2];
                // AccOn uses positive logic on bit 0x04 of the third byte.
                c.EquStatus_AccOn = (b2 & 0x04) > 0 ? true : false;

                bool b3_6 = false, b3_5 = false, b4_6 = false;
                // The harsh-event flags are inverted too. Bits 0x40 and 0x20 of the third byte and
                // bit 0x40 of the fourth byte each mean true when clear.
                b3_6 = (b2 & 0x40) > 0 ? false : true;
                b3_5 = (b2 & 0x20) > 0 ? false : true;
                b4_6 = (bytes[3] & 0x40) > 0 ? false : true;

                c.EquStatus_HarshAcceleration = b3_6;
                c.EquStatus_HarshCornering = b3_5;
                c.EquStatus_HarshBraking = b4_6;
            }
        }

        /// <summary>
        /// V1, V2 and V4 differ only in the pattern they match; all three fill the same fields
        /// through processCommonFields.
        /// </summary>
        private static void processV1(ElraTraG0ReceivedData data, ElraTraG0ProcessedData dest)
        {
            var ascii = data.ToASCII();
            var m = ElraTraG0Constants.RgxGpsDataV1.Match(ascii);
            if (m.Success)
            {
                dynamic obj = new ExpandoObject();
                processCommonFields(m, obj);
                dest.ContentObject = obj;
            }
        }

        private static void processV2(ElraTraG0ReceivedData data, ElraTraG0ProcessedData dest)
        {
            var ascii = data.ToASCII();
            var m = ElraTraG0Constants.RgxGpsDataV2.Match(ascii);
            if (m.Success)
            {
                dynamic c = new ExpandoObject();
                processCommonFields(m, c);
                dest.ContentObject = c;
            }
        }

        private static void processV3(ElraTraG0ReceivedData data, ElraTraG0ProcessedData dest)
        {
            var ascii = data.ToASCII();
            var m = ElraTraG0Constants.RgxGpsDataV3Lbs.Match(ascii);
            if (m.Success)
            {
                dynamic c = new ExpandoObject();
                // Cell-based data is kept as raw strings with no numeric conversion, and no UTC
                // timestamp is built from DDMMYY and HHMMSS.
                c.HHMMSSStr = m.Groups["HHMMSS"].ToString();
                c.MCC = m.Groups["MCC"].ToString();
                c.MNC = m.Groups["MNC"].ToString();
                c.BaseNumber = m.Groups["BaseNumber"].ToString();
                c.LAC = m.Groups["LAC"].ToString();
                c.CellId = m.Groups["CellId"].ToString();
                c.RS = m.Groups["RS"].ToString();
                c.dBm = m.Groups["dBm"].ToString();
                c.BatteryInfo = m.Groups["BatteryInfo"].ToString();
                c.FailureInfo = m.Groups["FailureInfo"].ToString();
                c.Cont = m.Groups["Cont"].ToString();
                c.DDMMYYStr = m.Groups["DDMMYY"].ToString();
                processEquStatus(m, c);
                dest.ContentObject = c;
            }
        }

        private static void processV4(ElraTraG0ReceivedData data, ElraTraG0ProcessedData dest)
        {
            var ascii = data.ToASCII();
            var m = ElraTraG0Constants.RgxGpsDataV4.Match(ascii);
            if (m.Success)
            {
                dynamic c = new ExpandoObject();
                processCommonFields(m, c);
                dest.ContentObject = c;
            }
        }

        /// <summary>
        /// The Wi-Fi variant likewise keeps raw strings and reads equipment status only when that
        /// group is present.
        /// </summary>
        private static void processV5(ElraTraG0ReceivedData data, ElraTraG0ProcessedData dest)
        {
            var ascii = data.ToASCII();
            var m = ElraTraG0Constants.RgxGpsDataV5Wifi.Match(ascii);
            if (m.Success)
            {
                dynamic c = new ExpandoObject();
                c.HHMMSSStr = m.Groups["HHMMSS"].ToString();
                c.WifiNumber = m.Groups["WifiNumber"].ToString();
                c.WifiInfo = m.Groups["WifiInfo"].ToString();
                c.BatteryInfo = m.Groups["BatteryInfo"].ToString();
                c.DDMMYYStr = m.Groups["DDMMYY"].ToString();
                processEquStatus(m, c);
                dest.ContentObject = c;
            }
        }
    }
}
