/*
 * Turns legacy speed and idle text reports into dynamic records. Each handler takes a regex Match
 * over the payload text and copies the shared fields through getMainReportCommonFields. It then
 * sets a numeric Type, a cleaned HeaderString and an optional Info_Details summary, and stores the
 * record in dest.ContentObject. The speed-start handler gets its Match from the caller, while the
 * others run their own pattern against dest.PayloadString.
 */
using System.Dynamic;
using System.Text.RegularExpressions;

namespace QuariVan;

/// <summary>
/// Subclass that handles Legacy semantics
/// </summary>
public partial class TramigoLegacyProcessor : TramigoProcessor
{
    #region Speed Reports

    /// <summary>
    /// Unlike the other handlers, this one relies on the caller to have matched the payload
    /// already.
    /// </summary>
    private static void processLegacySpeedStartReport(byte[] bytes, TramigoProcessedData dest, Match m)
    {
        dynamic drv = new ExpandoObject();

        getMainReportCommonFields(drv, m);

        string strH = "";
        // The header is trimmed, padded with a space and trimmed again when stored, so a header
        // group of ", SPD," ends up as "SPD".
        if (m.Groups["Header"] != null) strH += m.Groups["Header"].Value.Trim(',', ' ') + " ";

        drv.Type = PAYLOAD_CRC_OFFSET;
        drv.HeaderString = strH.Trim(',', ' ');

        // The Groups indexer returns a group object even for a name that did not match, so a
        // missing group gives empty text here rather than skipping this block.
        if (m.Groups["Odometer"] != null && m.Groups["SpeedAnalog"] != null)
        {
            // The odometer and speed texts are joined with ", ", so "12 km" and "40" become "12
            // km, 40".
            string[] arrV = { m.Groups["Odometer"].Value.Trim(',', ' '), m.Groups["SpeedAnalog"].Value.Trim(',', ' ') };
            drv.Info_Details = String.Join(", ", arrV);
        }

        dest.ContentObject = drv;
    }


    private static void processLegacySpeedPeriodicReport(byte[] bytes, TramigoProcessedData dest)
    {
        dynamic drv = new ExpandoObject();


        // If the payload does not fit the pattern, the Match is unsuccessful and all its groups
        // hold empty values.
        var m = _rgxSpeedPeriodicReport.Match(dest.PayloadString);

        getMainReportCommonFields(drv, m);

        string strH = "";
        if (m.Groups["Header"] != null) strH += m.Groups["Header"].Value.Trim(',', ' ') + " ";

        drv.Type = 28;
        drv.HeaderString = strH.Trim(',', ' ');

        if (m.Groups["Duration"] != null && m.Groups["DurationValue"] != null)
        {
            string strVal = m.Groups["DurationValue"].Value.Trim(',', ' ');
            drv.Info_Details = $"Duration: {strVal}";
        }

        dest.ContentObject = drv;
    }

    private static void processLegacySpeedEndReport(byte[] bytes, TramigoProcessedData dest)
    {
        dynamic drv = new ExpandoObject();


        var m = _rgxSpeedEndReport.Match(dest.PayloadString);

        getMainReportCommonFields(drv, m);

        string strH = "";
        if (m.Groups["Header"] != null) strH += m.Groups["Header"].Value.Trim(',', ' ') + " ";

        drv.Type = 29;

        drv.HeaderString = strH.Trim(',', ' ');

        if (m.Groups["Duration"] != null && m.Groups["Odometer"] != null && m.Groups["AnalogValue"] != null)
        {
            // With a duration of 00:05, an odometer reading of 12 km and an analog value of 40 V,
            // the three parts join to "Duration: 00:05, Odometer: 12 km, Analog: 40 V".
            string SV1 = $"Duration: {m.Groups["DurationValue"].Value.Trim(',', ' ')}";
            string SV2 = $"Odometer: {m.Groups["OdoValue"].Value.Trim(',', ' ')} {m.Groups["OdoUnit"].Value.Trim(',', ' ')}";
            string SV3 = $"Analog: {m.Groups["AnalogValue"].Value.Trim(',', ' ')} {m.Groups["AnalogUnit"].Value.Trim(',', ' ')}";

            string[] arrV = { SV1, SV2, SV3 };
            drv.Info_Details = String.Join(", ", arrV);
        }

        dest.ContentObject = drv;
    }

    #endregion Speed Reports



    #region Idle Reports

    private static void processLegacyIdleStartReport(byte[] bytes, TramigoProcessedData dest)
    {
        dynamic drv = new ExpandoObject();


        var m = _rgxIdleStartReport.Match(dest.PayloadString);

        getMainReportCommonFields(drv, m);

        drv.Type = 21;

        string strH = "";
        if (m.Groups["Header"] != null) strH += m.Groups["Header"].Value.Trim(',', ' ') + " ";

        drv.HeaderString = strH.Trim(',', ' ');

        // IdleAnalog only gates this step; the text itself comes from the value and unit groups.
        if (m.Groups["IdleAnalog"] != null) drv.Info_Details = $"Analog: {m.Groups["AnalogValue"].Value.Trim(',', ' ')} {m.Groups["AnalogUnit"].Value.Trim(',', ' ')}";

        dest.ContentObject = drv;
    }


    private static void processLegacyIdlePeriodicReport(byte[] bytes, TramigoProcessedData dest)
    {
        dynamic drv = new ExpandoObject();


        var m = _rgxIdlePeriodicReport.Match(dest.PayloadString);

        getMainReportCommonFields(drv, m);

        drv.Type = 21;

        string strH = "";
        if (m.Groups["Header"] != null) strH += m.Groups["Header"].Value.Trim(',', ' ') + " ";

        drv.HeaderString = strH.Trim(',', ' ');

        // The label matches the one used by the speed periodic report.
        if (m.Groups["Duration"] != null) drv.Info_Details = $"Duration: {m.Groups["DurationValue"].Value.Trim(',', ' ')}";

        dest.ContentObject = drv;
    }


    #endregion Idle Reports
}
