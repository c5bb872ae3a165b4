/*
 * Parses legacy Tramigo idle-end and trip-start text reports with regular expressions and stores
 * the result as a dynamic ExpandoObject in the processed data's ContentObject. Each processor
 * matches the payload string, copies the shared fields through getMainReportCommonFields, then
 * adds a header string and a report type code. Trip-start reports fall back to a pattern without
 * coordinates when their own pattern fails. The two doMatch helpers fill the object only on a
 * match and report success as a bool.
 */
using System;
using System.Buffers.Binary;
using System.Dynamic;
using System.Linq;
using System.Text.RegularExpressions;

namespace QuariVan
{
    public partial class TramigoLegacyProcessor: TramigoProcessor {
        
        private static void processLegacyIdleEndReport(byte[] bytes, TramigoProcessedData dest)
        {
            dynamic _destContent = new ExpandoObject();
            var m = _rgxIdleEndReport.Match(dest.PayloadString);
            getMainReportCommonFields(_destContent, m);
            _destContent.Type = (int) TramigoProcessedReportType.DurationOsSummaryReport;
            
            var idleOrStopEnd = "";
            // The header is trimmed of commas and spaces and given a trailing space, which the
            // second trim removes again.
            if(m.Groups["Header"] != null) idleOrStopEnd += m.Groups["Header"].Value.Trim(new[] {',', ' '}) + ' ';
            
            _destContent.HeaderString =  (idleOrStopEnd).Trim(new[] {',', ' '});

            if (m.Groups["Duration"] != null && m.Groups["IdleAnalog"] != null)
            {
                var infoDuration = $"Duration: {m.Groups["DurationValue"].Value.Trim(new[] {',', ' '})}";
                // For example, AnalogValue "12.5," and AnalogUnit " V" give "Analog: 12.5 V".
                var infoAnalog = $"Analog: {m.Groups["AnalogValue"].Value.Trim(new[] {',', ' '})} {m.Groups["AnalogUnit"].Value.Trim(new[] {',', ' '})}";
                string[] parts = [infoDuration, infoAnalog];
                // Gives a single line such as "Duration: <value>, Analog: 12.5 V".
                _destContent.Info_Details = string.Join(", ", parts);
            }
            
            dest.ContentObject = _destContent;
        }
        
        private static void processLegacyTripStartReport(byte[] bytes, TramigoProcessedData dest)
        {
            dynamic _destContent = new ExpandoObject();
            var m = _rgxTripStartReport.Match(dest.PayloadString);
            if (m.Success)
            {
                getMainReportCommonFields(_destContent, m);
                _destContent.HeaderString =  m.Groups["Header"].Value + ", " + m.Groups["AdditionalInfo"].Value;
            }
            else
            {
                // The bool result is not checked, so if both patterns miss, the object ends up
                // holding only Type.
                doMatchNoCoord(bytes, dest, _destContent);
            }
            // Type is set on both branches, after the fields are filled.
            _destContent.Type = (int) TramigoProcessedReportType.LegacyTripStartOrWithAnalog;
            dest.ContentObject = _destContent;
        }
        
        private static bool doMatchNoCoord(byte[] bytes, TramigoProcessedData dest, dynamic c)
        {
            var m = _rgxNoCoordReport.Match(dest.PayloadString);
            if (m.Success)
            {
                getMainReportCommonFields(c, m);
                return true;
            }
            return false;
        }
        
        private static bool doMatchGenericAnalog(byte[] bytes, TramigoProcessedData dest, dynamic c, out Match? m)
        {
            // m is assigned even when the pattern fails, so callers get a Match whose Success is
            // false.
            m = _rgxGenericReportWithAnalog.Match(dest.PayloadString);
            if (m.Success)
            {
                getMainReportCommonFields(c, m);
                return true;
            }
            return false;
        }
        
    }
}
