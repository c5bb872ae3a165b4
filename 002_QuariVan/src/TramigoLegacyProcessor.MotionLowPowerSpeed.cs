/*
 * Turns legacy text payloads for motion alarm, low power and speed reports into a dynamic object
 * stored on dest.ContentObject. Each method matches dest.PayloadString against its report patterns
 * in a fixed order and fills the shared fields from the first pattern that matches. If none
 * matches, it falls back to doMatchGenericAnalog (motion only) and then doMatchNoCoord. It then
 * stamps a Type code.
 */
using System;
using System.Dynamic;
using System.Text.RegularExpressions;

namespace QuariVan
{
    public partial class TramigoLegacyProcessor : TramigoProcessor
    {
        /// <summary>
        /// Returns whether any pattern recognized the payload, but ContentObject is set either way
        /// with Type 3.
        /// </summary>
        static bool processLegacyMotionAlarmReport(byte[] bytes, TramigoProcessedData dest)
        {
            dynamic result = new ExpandoObject();
            bool isRecognized = false;

            Match rgxMotionJammedMatch = _rgxGenericReport.Match(dest.PayloadString);
            if (rgxMotionJammedMatch.Success)
            {
                getMainReportCommonFields(result, rgxMotionJammedMatch);
                isRecognized = true;
            }

            // The analog attempt runs only when the generic report fails, and its out match is not
            // used afterwards.
            if (!isRecognized )
            {
                Match rgxGenericAnalogMatch = null;
                isRecognized = doMatchGenericAnalog(bytes, dest, result, out rgxGenericAnalogMatch);
            }

            if (!isRecognized)
            {
                isRecognized = doMatchNoCoord(bytes, dest, result);
            }

            result.Type = 3;
            // The header always comes from the generic match, so when that failed, both groups
            // read as empty and HeaderString is just ", ".
            result.HeaderString = rgxMotionJammedMatch.Groups["Header"].Value + ", " + rgxMotionJammedMatch.Groups["AdditionalInfo"].Value;

            dest.ContentObject = result;

            return isRecognized;
        }

        private static bool processLegacyLowPowerReport(byte[] bytes, TramigoProcessedData dest)
        {
            dynamic result = new ExpandoObject();
            bool isRecognized = false;

            Match rgxLowPowerMatch = _rgxLowPowerReport.Match(dest.PayloadString);
            if (rgxLowPowerMatch.Success && rgxLowPowerMatch.Groups["Lat"] != null)
            {
                getMainReportCommonFields(result, rgxLowPowerMatch);
                isRecognized = true;
            }

            if (!isRecognized)
            {
                // Reassigning the match means the header below reflects the second pattern
                // whenever the first did not recognize the payload.
                rgxLowPowerMatch = _rgxLowPowerReport2.Match(dest.PayloadString);
                if (rgxLowPowerMatch.Success && rgxLowPowerMatch.Groups["Lat"] != null)
                {
                    getMainReportCommonFields(result, rgxLowPowerMatch);
                    isRecognized = true;
                }
            }

            if (!isRecognized)
            {
                isRecognized = doMatchNoCoord(bytes, dest, result);
            }

            result.Type = 4;
            result.HeaderString = rgxLowPowerMatch.Groups["Header"].Value + ", " + rgxLowPowerMatch.Groups["AdditionalInfo"].Value;

            dest.ContentObject = result;

            return isRecognized;
        }

        /// <summary>
        /// Both patterns are evaluated up front; a speed-limit match wins even if the speed-start
        /// pattern also matches.
        /// </summary>
        private static void processLegacySpeedReport(byte[] bytes, TramigoProcessedData dest)
        {
            dynamic result = new ExpandoObject();

            Match rgxSpeedMatch = _rgxSpeedLimitReport.Match(dest.PayloadString);
            Match rgxSpeedStartMatch = _rgxSpeedStartReport.Match(dest.PayloadString);


            if (rgxSpeedMatch.Success)
            {
                getMainReportCommonFields(result, rgxSpeedMatch);
                result.Type = PAYLOAD_CRC_OFFSET;
                result.HeaderString = rgxSpeedMatch.Groups["Header"].Value + ", " + rgxSpeedMatch.Groups["AdditionalInfo"].Value;
                dest.ContentObject = result;
            }
            else if (rgxSpeedStartMatch.Success)
            {
                // The speed-start helper receives the match and fills dest itself; result is not
                // used on this path.
                processLegacySpeedStartReport(bytes, dest, rgxSpeedStartMatch);
            }
            else
            {
                // The fallback's return value is ignored, and no HeaderString is set on this path.
                doMatchNoCoord(bytes, dest, result);
                result.Type = PAYLOAD_CRC_OFFSET;

                dest.ContentObject = result;
            }
        }
    }
}
