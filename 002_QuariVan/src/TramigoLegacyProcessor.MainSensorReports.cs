/*
 * Parses a legacy tracker payload string into a dynamic object, which is stored on
 * dest.ContentObject together with the numeric report type. Each parser tries the generic report
 * pattern first, then the generic analog matcher, then the no-coordinate matcher, and stops at the
 * first success. The sensor variant also records a sensor name and an on/off value taken from a
 * header. The return value tells whether any of the three matchers succeeded.
 */
using System;
using System.Dynamic;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using NLog;
using NodaTime;

namespace QuariVan
{
    public partial class TramigoLegacyProcessor : TramigoProcessor
    {
        private static void processLegacyNearestLocation(byte[] bytes, TramigoProcessedData dest)
        {
            throw new Exception("Not implemented");
        }

        private static bool processLegacySensorReport(byte[] bytes, TramigoProcessedData dest, EReportType type)
        {
            dynamic r = new ExpandoObject();
            bool processed = false;

            Match mcf = _rgxGenericReport.Match(dest.PayloadString);

            if (mcf.Success)
            {
                getMainReportCommonFields(r, mcf);
                processed = true;
            }

            // Both headers are matched regardless of whether the field match succeeded. If both
            // headers match, the on header wins because it is checked first.
            Match mon = _rgxSensorOnHeader.Match(dest.PayloadString);
            Match moff = _rgxSensorOffHeader.Match(dest.PayloadString);

            if (mon.Success)
            {
                r.SensorName = mon.Groups["SensorName"].Value;
                r.SensorValue = "on";
            }
            else if (moff.Success)
            {
                r.SensorName = moff.Groups["SensorName"].Value;
                r.SensorValue = "off";
            }

            Match match = null;

            // doMatchNoCoord runs only when the generic pattern and the generic analog matcher
            // have both failed, because processed short-circuits each later attempt.
            if ( !processed && doMatchGenericAnalog(bytes, dest, r, out match) )
                // Try to match GenericAnalog
            {
                processed = true;
            }
            else
            {
                if ( !processed && doMatchNoCoord(bytes, dest, r) )
                    // try MatchNoCoord
                {
                    processed = true;
                }
            }

            // Type and ContentObject are set even when nothing matched, so callers get a partial
            // object along with a false return.
            r.Type = (int)type;
            dest.ContentObject = r;

            return processed;
        }

        private static bool processLegacyMainReport(byte[] bytes, TramigoProcessedData dest, EReportType type)
        {
            dynamic r = new ExpandoObject();
            bool processed = false;

            Match mcf = _rgxGenericReport.Match(dest.PayloadString);

            if (mcf.Success)
            {
                getMainReportCommonFields(r, mcf);
                processed = true;
            }

            Match match = null;

            // Uses the same fallback order as the sensor report, without the sensor header step.
            if ( !processed && doMatchGenericAnalog(bytes, dest, r, out match) )
                // Try to match GenericAnalog
            {
                processed = true;
            }
            else
            {
                if ( !processed && doMatchNoCoord(bytes, dest, r) )
                    // try MatchNoCoord
                {
                    processed = true;
                }
            }

            r.Type = (int)type;
            dest.ContentObject = r;

            return processed;
        }
    }
}
