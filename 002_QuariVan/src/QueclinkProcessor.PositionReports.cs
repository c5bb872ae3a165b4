/*
 * Turns Queclink report and reply lines into dynamic content objects. Each handler decodes the
 * received bytes to ASCII and matches them against a format-specific regex. On a match it builds
 * an ExpandoObject, fills it from the named groups, and assigns it to dest.ContentObject. On no
 * match, dest is left as it was. Position-style reports go through processCommonFields, and
 * GL501M-style lines also get processOtherGl501m. Configuration replies go through processReply
 * and processReplyFields, which keep fields as text plus the send time.
 */
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Dynamic;

namespace QuariVan;

public partial class QueclinkProcessor : TMProcessor
{
    /// <summary>
    /// Adds the GL501M-specific groups to c. A group that took no part in the match adds no
    /// property at all. Text groups are kept as strings. EventState1 and LightLevel become ints
    /// only when their text parses; otherwise they are left off.
    /// </summary>
    static void processOtherGl501m(Match m, dynamic c)
    {
        if (m.Groups["CSQRSSI"].Success)
        {
            c.CSQRSSI = m.Groups["CSQRSSI"].ToString();
        }

        if (m.Groups["CSQBER"].Success)
        {
            c.CSQBER = m.Groups["CSQBER"].ToString();
        }

        if (m.Groups["BatteryPercentage"].Success)
        {
            c.BatteryPercentage = m.Groups["BatteryPercentage"].ToString();
        }

        if (m.Groups["ModeSelection"].Success)
        {
            c.ModeSelection = m.Groups["ModeSelection"].ToString();
        }

        if (m.Groups["MovementStatus"].Success)
        {
            c.MovementStatus = m.Groups["MovementStatus"].ToString();
        }

        if (m.Groups["Temperature"].Success)
        {
            c.Temperature = m.Groups["Temperature"].ToString();
        }

        if (m.Groups["EventState1"].Success && int.TryParse(m.Groups["EventState1"].ToString(), out int es1))
        {
            c.EventState1 = es1;
            // Codes 0 to 2 get a label. Any other parsed code keeps its number but gets a null
            // description, so "7" gives EventState1 7 and EventState1Desc null.
            c.EventState1Desc = (es1) switch
            {
                0 => "normal_state",
                1 => "above_threshold",
                2 => "below_threshold",
                _ => null
            };
        }

        if (m.Groups["LightLevel"].Success && int.TryParse(m.Groups["LightLevel"].ToString(), out int ll))
        {
            c.LightLevel = ll;
        }
    }

    static void processPositionReportGL501M(QueclinkReceivedData data, QueclinkProcessedData dest)
    {
        string l = data.ToASCII();

        // The dedicated GL501M regex is used here, so no comma count is needed, unlike
        // processGTFRI.
        var m = _rgxGtPositionGl501m.Match(l);
        if (m.Success)
        {
            dynamic c = new ExpandoObject();
            processCommonFields(m, c);
            processOtherGl501m(m, c);
            dest.ContentObject = c;
        }
    }
    

    static void processPositionReport(QueclinkReceivedData data, QueclinkProcessedData dest)
    {
        string l = data.ToASCII();
        var m = _rgxGtPosition.Match(l);
        if (m.Success)
        {
            dynamic c = new ExpandoObject();
            processCommonFields(m, c);
            dest.ContentObject = c;
        }
    }

    static void processGTFRI(QueclinkReceivedData data, QueclinkProcessedData dest)
    {
        Match match;

        // determine match for format use
        string l = data.ToASCII();

        bool isGl501m = false;
        // The comma count picks the format: a line with exactly 26 commas uses the GV50M-named
        // regex and gets the GL501M extras. Every other count uses the generic GTFRI regex with
        // only the common fields.
        if (data.CountCommas == 26)
        {
            match = _rgxGtFriGv50m.Match(l);
            isGl501m = true;
        }
        else
            match = _rgxGtFri.Match(l);

        if (match.Success)
        {
            dynamic c = new ExpandoObject();
            processCommonFields(match, c);

            if (isGl501m)
            {
                processOtherGl501m(match, c);
            }

            // Checked for both formats. The property is added only when that regex defines the
            // group and it took part in the match.
            var hr = match.Groups["HourMeterCount"];
            if(hr.Success)
                c.HourMeterCount = hr.ToString();

            dest.ContentObject = c;
        }
    }

    static void processGTEPS(QueclinkReceivedData data, QueclinkProcessedData dest)
    {
        string l = data.ToASCII();
        
        var m = _rgxGtEps.Match(l);
        if (m.Success)
        {
            dynamic c = new ExpandoObject();
            processCommonFields(m, c);
            dest.ContentObject = c;
        }
    }

    static void processGTGES(QueclinkReceivedData data, QueclinkProcessedData dest)
    {
        string l = data.ToASCII();

        var m = _rgxGtGes.Match(l);
        if (m.Success)
        {
            dynamic c = new ExpandoObject();
            processCommonFields(m, c);
            dest.ContentObject = c;
        }
    }

    /// <summary>
    /// Information report. It has no position block, so the common fields are not read; the
    /// report is stamped by its send time. The external power voltage is kept both as the text
    /// sent, where empty means the device does not report it, and as a number, null when the
    /// text does not parse.
    /// </summary>
    static void processGTINF(QueclinkReceivedData data, QueclinkProcessedData dest)
    {
        var m = _rgxGtInf.Match(data.ToASCII());
        if (m.Success)
        {
            dynamic c = new ExpandoObject();
            // These six groups are copied as text along with the send time. ExternalPowerVoltage
            // is handled separately below because it also needs a numeric form.
            processReplyFields(m, c, "ICCID", "CSQRSSI", "CSQBER", "ExternalPowerSupply", "BackupBatteryVoltage", "Charging");
            string voltage = m.Groups["ExternalPowerVoltage"].ToString();
            c.ExternalPowerVoltageStr = voltage;
            // decimal.TryParse uses the current culture. For example, "12.5" gives 12.5 under a
            // culture with a dot separator, and "" gives null.
            c.ExternalPowerVoltage = decimal.TryParse(voltage, out decimal voltageValue) ? voltageValue : (decimal?)null;
            dest.ContentObject = c;
        }
    }

    static void processGTGPS(QueclinkReceivedData data, QueclinkProcessedData dest)
    {
        // Like the ALM and ALS handlers below, this only names which groups of its regex to keep
        // as text.
        processReply(_rgxGtGps, data, dest, "ReportCompositionMask", "CurrentGNSSAntenna", "LastFixUTCTime");
    }

    static void processGTALM(QueclinkReceivedData data, QueclinkProcessedData dest)
    {
        processReply(_rgxGtAlm, data, dest, "TotalPackets", "CurrentPacket", "Configurations");
    }

    static void processGTALS(QueclinkReceivedData data, QueclinkProcessedData dest)
    {
        processReply(_rgxGtAls, data, dest, "SubATCommand", "Mode", "DiscardNoFix", "PeriodEnable", "StartTime", "EndTime", "SendInterval", "Distance", "Mileage", "CornerReport", "IGFReportInterval");
    }

    /// <summary>
    /// A reply whose fields are only kept as text: the content is set only when the line matches.
    /// </summary>
    static void processReply(Regex rgx, QueclinkReceivedData data, QueclinkProcessedData dest, params string[] groupNames)
    {
        var m = rgx.Match(data.ToASCII());
        if (m.Success)
        {
            dynamic c = new ExpandoObject();
            processReplyFields(m, c, groupNames);
            dest.ContentObject = c;
        }
    }

    /// <summary>
    /// Copies the named groups of a reply as text, leaving off a group that took no part in the
    /// match, then the send time as the other reply handlers do: UtcSendTimeObject only when the
    /// text is a valid time.
    /// </summary>
    static void processReplyFields(Match m, dynamic c, params string[] groupNames)
    {
        // ExpandoObject implements IDictionary<string, object>, so the cast lets properties be
        // added by a name known only at run time. A name listed twice simply overwrites itself.
        var fields = (IDictionary<string, object>)c;
        foreach (string name in groupNames)
        {
            if (m.Groups[name].Success)
                fields[name] = m.Groups[name].ToString();
        }
        // Always set. If SendTime did not take part in the match, the group's value is the empty
        // string.
        c.UtcSendTimeStr = m.Groups["SendTime"].ToString();
        // The empty check runs first. UtcSendTimeObject is added only when the text is non-empty
        // and passes the validator; otherwise the property is absent.
        if (!string.IsNullOrEmpty(c.UtcSendTimeStr) && Helper.IsValidYYYYMMDDHHmmssToDateTime(c.UtcSendTimeStr))
            c.UtcSendTimeObject = Helper.YYYYMMDDHHmmssToDateTime(c.UtcSendTimeStr, DateTimeKind.Utc);
    }
}
