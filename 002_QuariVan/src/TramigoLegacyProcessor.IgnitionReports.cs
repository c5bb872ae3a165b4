/*
 * Parses legacy ignition reports into a dynamic body stored on dest. Ignition-off tries its own
 * pattern, then the generic analog pattern plus driver details, then the no-coordinate pattern,
 * stopping at the first match; ignition-on runs the main report parser, then driver info.
 */
using System;
using System.Text.RegularExpressions;
using System.Dynamic;

namespace QuariVan
{
    public partial class TramigoLegacyProcessor : TramigoProcessor
    {
        static bool processLegacyIgnitionOff(byte[] bytes, TramigoProcessedData dest)
        {
            dynamic legacyBody = new ExpandoObject();
            bool success = false;
            Match m = _rgxIgnitionOffReport.Match(dest.PayloadString);
            if(m.Success)
            {
                getMainReportCommonFields(legacyBody, m);

                legacyBody.IgnOnPeriodHHMMSS = m.Groups["IgnOnPeriod"].Value;
                legacyBody.IgnOnPeriodHHMMSSValue = m.Groups["IgnOnPeriodValue"].Value;
                // The cast to int below drops any fraction of a minute.
                decimal igPeriodMins = Helper.HHHHMMSSToMinutes(legacyBody.IgnOnPeriodHHMMSSValue);
                legacyBody.IgnOnPeriodValue = Helper.MinutesToOptionalDaysHoursMinutes((int)igPeriodMins);
                legacyBody.Info_Details = string.Format("IgnitionOnPeriod: {0}", legacyBody.IgnOnPeriodValue);
                success = true;
            }

            if (!success)
            {
                Match matchGA = null;
                // Driver details are read only when this match succeeds, using its captured
                // groups.
                success = doMatchGenericAnalog(bytes, dest, legacyBody, out matchGA);
                if (success)
                {
                    getInfoDriverDetails(bytes, dest, legacyBody, matchGA);
                }

            }

            if (!success)
            {
                success = doMatchNoCoord(bytes, dest, legacyBody);
            }

            legacyBody.Type = 6; //do not ask why, it is legacy
            // Assigned even when no pattern matched, so callers must check the return value.
            dest.ContentObject = legacyBody;

            return success;
        }

        private static void processLegacyIgnitionOn(byte[] bytes, TramigoProcessedData dest, EReportType type)
        {
            processLegacyMainReport(bytes, dest, type);
            processDriverInfo(bytes, dest);
        }

    }
}
