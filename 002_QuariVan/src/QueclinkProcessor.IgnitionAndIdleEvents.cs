/*
 * Turns ignition, idle, stop and similar device reports into dynamic content objects. Each handler
 * decodes the received bytes to ASCII text and matches it against one pattern, or against a second
 * pattern when the first fails. On a match it builds an ExpandoObject, fills it through
 * processCommonFields and any fields specific to that report, and stores it in dest.ContentObject.
 * When nothing matches, dest is left as it was and no error is raised.
 */
using System;
using System.Text.RegularExpressions;
using System.Dynamic;

namespace QuariVan
{
    public partial class QueclinkProcessor : TMProcessor
    {
        /// <summary>
        /// Adds the ignition-off duration to the common fields, turning its seconds into a day,
        /// hour and minute string. It also copies the hour meter count when the pattern captured
        /// one.
        /// </summary>
        static void processGTIGN( QueclinkReceivedData data, QueclinkProcessedData dest ) {
            string str = data.ToASCII();
            Match matchObj = _rgxGtIgn.Match(str);
            if (matchObj.Success) {
                dynamic obj = new ExpandoObject();
                processCommonFields(matchObj, obj);
                // An unmatched or absent group gives an empty string here, so the IsNullOrEmpty
                // check is what skips a missing duration.
                var durationIgnOff = matchObj.Groups["DurationOfIgnitionOff"].ToString();
                int durIgnOff = 0;
                // Text that is not a valid Int32, for example a value above 2147483647, fails
                // TryParse and leaves IgnOffPeriodValue unset instead of throwing.
                if (!String.IsNullOrEmpty(durationIgnOff) && Int32.TryParse(durationIgnOff, out durIgnOff)) {
                    var strDayH = Helper.secondsToDaysHoursMinutes(durIgnOff);
                    obj.IgnOffPeriodValue = strDayH;
                }
                // The hour meter count is copied as raw text, without parsing, and only if the
                // group actually captured.
                var hourMeterCount = matchObj.Groups["HourMeterCount"];
                if (hourMeterCount.Success) {
                    obj.HourMeterCount = hourMeterCount.ToString();
                }
                // Assigned only on a successful match, so a message the pattern rejects leaves the
                // earlier content in place.
                dest.ContentObject = obj;
            }
        }

        /// <summary>
        /// Mirrors the ignition-off handler, but reads the ignition-on duration and stores it as
        /// IgnOnPeriodValue.
        /// </summary>
        static void processGTIGF( QueclinkReceivedData data, QueclinkProcessedData dest ) {
            string str = data.ToASCII();
            Match matchObj = _rgxGtIgf.Match(str);
            if (matchObj.Success) {
                dynamic obj = new ExpandoObject();
                processCommonFields(matchObj, obj);
                var durationIgnOn = matchObj.Groups["DurationOfIgnitionOn"].ToString();
                int durIgnOn = 0;
                if (!String.IsNullOrEmpty(durationIgnOn) && Int32.TryParse(durationIgnOn, out durIgnOn)) {
                    var strDayH = Helper.secondsToDaysHoursMinutes(durIgnOn);
                    obj.IgnOnPeriodValue = strDayH;
                }
                var hourMeterCount = matchObj.Groups["HourMeterCount"];
                if (hourMeterCount.Success) {
                    obj.HourMeterCount = hourMeterCount.ToString();
                }
                dest.ContentObject = obj;
            }
        }

        static void processGTVGN( QueclinkReceivedData data, QueclinkProcessedData dest ) {
            string str = data.ToASCII();
            // The second pattern is a fallback for a different message layout. Its named groups
            // are read in the same way, so groups it lacks simply leave those properties unset.
            Match matchObj = _rgxGtVgn.Match(str);
            if (!matchObj.Success) {
                matchObj = _rgxGtGv50mVgn.Match(str);
            }
            if (matchObj.Success) {
                dynamic obj = new ExpandoObject();
                var durationIgnOff = matchObj.Groups["DurationOfIgnitionOff"].ToString();
                int durIgnOff = 0;
                if (!String.IsNullOrEmpty(durationIgnOff) && Int32.TryParse(durationIgnOff, out durIgnOff)) {
                    var strDayH = Helper.secondsToDaysHoursMinutes(durIgnOff);
                    obj.IgnOffPeriodValue = strDayH;
                }
                var hourMeterCount = matchObj.Groups["HourMeterCount"];
                if (hourMeterCount.Success) {
                    obj.HourMeterCount = hourMeterCount.ToString();
                }
                // Unlike the other handlers, this one fills the common fields after the specific
                // ones. Any common field with the same name as one set above would therefore
                // replace it.
                processCommonFields(matchObj, obj);
                dest.ContentObject = obj;
            }
        }

        /// <summary>
        /// Same two-pattern fallback as the handler above, with the ignition-on duration and hour
        /// meter fields.
        /// </summary>
        static void processGTVGF( QueclinkReceivedData data, QueclinkProcessedData dest ) {
            string str = data.ToASCII();
            Match matchObj = _rgxGtVgf.Match(str);
            if (!matchObj.Success) {
                matchObj = _rgxGtGv50mVgf.Match(str);
            }
            if (matchObj.Success) {
                dynamic obj = new ExpandoObject();
                processCommonFields(matchObj, obj);
                var durationIgnOn = matchObj.Groups["DurationOfIgnitionOn"].ToString();
                int durIgnOn = 0;
                if (!String.IsNullOrEmpty(durationIgnOn) && Int32.TryParse(durationIgnOn, out durIgnOn)) {
                    var strDayH = Helper.secondsToDaysHoursMinutes(durIgnOn);
                    obj.IgnOnPeriodValue = strDayH;
                }
                var hourMeterCount = matchObj.Groups["HourMeterCount"];
                if (hourMeterCount.Success) {
                    obj.HourMeterCount = hourMeterCount.ToString();
                }
                dest.ContentObject = obj;
            }
        }

        /// <summary>
        /// This handler and the other common-fields-only handlers below add nothing but what
        /// processCommonFields extracts.
        /// </summary>
        static void processGTIDN( QueclinkReceivedData data, QueclinkProcessedData dest ) {
            string str = data.ToASCII();
            Match matchObj = _rgxGtIdn.Match(str);
            if (matchObj.Success) {
                dynamic obj = new ExpandoObject();
                processCommonFields(matchObj, obj);
                dest.ContentObject = obj;
            }
        }

        static void processGTSTP( QueclinkReceivedData data, QueclinkProcessedData dest ) {
            string str = data.ToASCII();
            Match matchObj = _rgxGtStp.Match(str);
            if (matchObj.Success) {
                dynamic obj = new ExpandoObject();
                processCommonFields(matchObj, obj);
                dest.ContentObject = obj;
            }
        }

        static void processGTLSP( QueclinkReceivedData data, QueclinkProcessedData dest ) {
            string str = data.ToASCII();
            Match matchObj = _rgxGtLsp.Match(str);
            if (matchObj.Success) {
                dynamic obj = new ExpandoObject();
                processCommonFields(matchObj, obj);
                dest.ContentObject = obj;
            }
        }

        static void processGTIDF( QueclinkReceivedData data, QueclinkProcessedData dest ) {
            string str = data.ToASCII();
            Match matchObj = _rgxGtIdf.Match(str);
            if (matchObj.Success) {
                dynamic obj = new ExpandoObject();
                processCommonFields(matchObj, obj);
                dest.ContentObject = obj;
            }
        }


        /// <summary>
        /// The match here only decides whether content is produced. The object stays empty because
        /// no fields, not even the common ones, are copied into it.
        /// </summary>
        static void processGTGSM( QueclinkReceivedData data, QueclinkProcessedData dest ) {
            string str = data.ToASCII();
            Match matchObj = _rgxGtGsm.Match(str);
            if (matchObj.Success) {
                dynamic obj = new ExpandoObject();
                dest.ContentObject = obj;
            }
        }

        /// <summary>
        /// Sets the content to the common fields alone.
        /// </summary>
        static void processGTCRA( QueclinkReceivedData data, QueclinkProcessedData dest ) {
            string str = data.ToASCII();
            Match matchObj = _rgxGtCra.Match(str);
            if (matchObj.Success) {
                dynamic obj = new ExpandoObject();
                processCommonFields(matchObj, obj);
                dest.ContentObject = obj;
            }
        }

        /// <summary>
        /// Sets the content to the common fields alone, like the handler above.
        /// </summary>
        static void processGTASC( QueclinkReceivedData data, QueclinkProcessedData dest ) {
            string str = data.ToASCII();
            Match matchObj = _rgxGtAsc.Match(str);
            if (matchObj.Success) {
                dynamic obj = new ExpandoObject();
                processCommonFields(matchObj, obj);
                dest.ContentObject = obj;
            }
        }
    }
}
