using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Dynamic;
using System.Linq;
using System.Text.RegularExpressions;

using NLog;

namespace QuariVan
{
    /// <summary>
    /// Tramigo legacy processing
    /// 
    /// Current known Legacy report types:
    /// 
    ///     Accel/Decel, Rapid Acceleration, Rapid Deceleration, Unknown
    ///     Idling
    ///     Fuel
    ///     Engine On, Engine Off
    ///     Speeding
    ///     Driving Score
    ///     Harsh Turn
    ///     Fatigue
    ///     Report Zone
    ///     Input On, Input Off
    ///     Time changed
    ///     Geozone
    /// </summary>
    public partial class TramigoLegacyProcessor : TramigoProcessor
    {
        /// <summary>
        /// Tries the generic report pattern first, then the analog pattern, then the no-coordinate
        /// fallback; the first that matches fills the content. Type is set even when nothing
        /// matched.
        /// </summary>
        private static bool processLegacyAccelDecelReport(byte[] bytes, TramigoProcessedData dest, EReportType type)
        {
            dynamic content = new ExpandoObject();
            bool success = false;
            Match m = _rgxGenericReport.Match(dest.PayloadString);

            if(m.Success)
            {
                // General fields
                getMainReportCommonFields(content, m);
                success = true;
            }

            if(!success)
            {
                // Reset so the out parameter decides which match the driver details read from.
                m = null;
                success = doMatchGenericAnalog(bytes, dest, content, out m);
                if(success)
                {
                    getInfoDriverDetails(bytes, dest, content, m);
                }
            }

            // When the data has a Speed, Force is derived from it and the Speed itself is not reported.
            if(success && ((IDictionary<string, object>)content).ContainsKey("Speed") && content.Speed != null)
            {
                // Example: a reported Speed of 2500 gives a Force of 2500 / 1000. Whether this is
                // integer division depends on the runtime type of Speed.
                content.Force = content.Speed / 1000;
                content.Speed = null;
            }

            // The fallback runs after the Speed conversion, so its output never has Speed turned
            // into Force.
            if(!success)
                success = doMatchNoCoord(bytes, dest, content);

            content.Type = (int)type;
            dest.ContentObject = content;
            return success;
        }

        /// <summary>
        /// Zone reports only try the generic pattern and the no-coordinate fallback, not the analog
        /// pattern.
        /// </summary>
        private static bool processZoneReport(byte[] bytes, TramigoProcessedData dest)
        {
            dynamic content = new ExpandoObject();
            bool success = false;
            Match m = _rgxGenericReport.Match(dest.PayloadString);

            if(m.Success)
            {
                // General fields
                getMainReportCommonFields(content, m);
                success = true;
            }

            if(!success)
                success = doMatchNoCoord(bytes, dest, content);

            content.Type = (int)EReportType.ReportZone;
            dest.ContentObject = content;
            return success;
        }
    }
}
