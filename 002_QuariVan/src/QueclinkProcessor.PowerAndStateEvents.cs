using System;
using System.Dynamic;
using System.Text.RegularExpressions;

namespace QuariVan
{
    public partial class QueclinkProcessor : TMProcessor
    {
/// <summary>
/// Process "GTPFA" message from device
/// </summary>
/// <param name="data">source data in QueclinkReceivedData structure</param>
/// <param name="dest">object to set properties of QueclinkProcessedData structure</param>
private static void processGTPFA(QueclinkReceivedData data, QueclinkProcessedData dest)
{
    // Matching works on the ASCII text of the payload, so the pattern must match that decoded
    // form.
    string text = data.ToASCII();
    Match match = _rgxGtPfa.Match(text);
    // On no match, dest.ContentObject is left untouched. Callers must not assume this handler
    // always sets it.
    if (match.Success)
    {
        dynamic contentObject = new ExpandoObject();

        // A group that did not take part in the match gives an empty string here, not null, so the
        // IsNullOrEmpty test catches a missing send time.
        contentObject.UtcSendTimeStr = match.Groups["SendTime"].ToString();
        // The && short-circuits, so the date is parsed only when the validity check passes. When
        // the send time is empty or invalid, UtcSendTimeObject is never added to the expando, so
        // readers must test for it before reading it.
        if (!string.IsNullOrEmpty(contentObject.UtcSendTimeStr) && Helper.IsValidYYYYMMDDHHmmssToDateTime(contentObject.UtcSendTimeStr))
        {
            // The digits are read as UTC. For example, "20240101120000" becomes 12:00:00 on that
            // day with DateTimeKind.Utc, and no local offset is applied.
            contentObject.UtcSendTimeObject = Helper.YYYYMMDDHHmmssToDateTime(contentObject.UtcSendTimeStr, DateTimeKind.Utc);
        }

        // Assigned only after all fields are set, so dest never holds a half-filled object.
        dest.ContentObject = contentObject;
    }
}

/// <summary>
/// Process "GTPDP" message from device (Not implemented)
/// </summary>
/// <param name="data">source data in QueclinkReceivedData structure</param>
/// <param name="dest">object to set properties of QueclinkProcessedData structure</param>
private static void processGTPDP(QueclinkReceivedData data, QueclinkProcessedData dest)
{
    string text = data.ToASCII();
    Match match = _rgxGtPdp.Match(text);
    if (match.Success)
    {
        dynamic contentObject = new ExpandoObject();

        // A match still assigns an expando with no properties, which tells a matched report apart
        // from an unmatched one.
        dest.ContentObject = contentObject;
    }
}


/// <summary>
/// Process "GTMPN" message from device
/// </summary>
/// <param name="data">source data in QueclinkReceivedData structure</param>
/// <param name="dest">object to set properties of QueclinkProcessedData structure</param>
private static void processGTMPN(QueclinkReceivedData data, QueclinkProcessedData dest)
{
    string text = data.ToASCII();
    Match match = _rgxGtMpn.Match(text);
    if (match.Success)
    {
        dynamic contentObject = new ExpandoObject();

        // The argument is dynamic, so this call is bound at run time. A missing group or a wrong
        // type fails here at run time, not at compile time.
        processCommonFields(match, contentObject);

        dest.ContentObject = contentObject;
    }
}

/// <summary>
/// Process "GTMPF" message from device
/// </summary>
/// <param name="data">source data in QueclinkReceivedData structure</param>
/// <param name="dest">object to set properties of QueclinkProcessedData structure</param>
private static void processGTMPF(QueclinkReceivedData data, QueclinkProcessedData dest)
{
    string text = data.ToASCII();
    Match match = _rgxGtMpf.Match(text);
    if (match.Success)
    {
        dynamic contentObject = new ExpandoObject();

        processCommonFields(match, contentObject);

        dest.ContentObject = contentObject;
    }
}

/// <summary>
/// Process "GTBTC" message from device
/// </summary>
/// <param name="data">source data in QueclinkReceivedData structure</param>
/// <param name="dest">object to set properties of QueclinkProcessedData structure</param>
private static void processGTBTC(QueclinkReceivedData data, QueclinkProcessedData dest)
{
    string text = data.ToASCII();
    Match match = _rgxGtBtc.Match(text);
    if (match.Success)
    {
        dynamic contentObject = new ExpandoObject();

        processCommonFields(match, contentObject);

        dest.ContentObject = contentObject;
    }
}

/// <summary>
/// Process "GTSTC" message from device
/// </summary>
/// <param name="data">source data in QueclinkReceivedData structure</param>
/// <param name="dest">object to set properties of QueclinkProcessedData structure</param>
private static void processGTSTC(QueclinkReceivedData data, QueclinkProcessedData dest)
{
    string text = data.ToASCII();
    Match match = _rgxGtStc.Match(text);
    if (match.Success)
    {
        dynamic contentObject = new ExpandoObject();

        processCommonFields(match, contentObject);

        dest.ContentObject = contentObject;
    }
}

/// <summary>
/// Process "GTBPL" message from device
/// </summary>
/// <param name="data">source data in QueclinkReceivedData structure</param>
/// <param name="dest">object to set properties of QueclinkProcessedData structure</param>
private static void processGTBPL(QueclinkReceivedData data, QueclinkProcessedData dest)
{
    string text = data.ToASCII();
    Match match = _rgxGtBpl.Match(text);
    // Try the second pattern only if the first fails. Both fill the same common fields, so both
    // must use the group names processCommonFields reads. If neither matches, dest is left as it
    // was.
    if (!match.Success)
    {
        match = _rgxGtBpl2.Match(text);
    }
    if (match.Success)
    {
        dynamic contentObject = new ExpandoObject();

        processCommonFields(match, contentObject);

        dest.ContentObject = contentObject;
    }
}

/// <summary>
/// Process "GTSTR" message from device
/// </summary>
/// <param name="data">source data in QueclinkReceivedData structure</param>
/// <param name="dest">object to set properties of QueclinkProcessedData structure</param>
private static void processGTSTR(QueclinkReceivedData data, QueclinkProcessedData dest)
{
    string text = data.ToASCII();
    Match match = _rgxGtStr.Match(text);
    if (match.Success)
    {
        dynamic contentObject = new ExpandoObject();

        processCommonFields(match, contentObject);

        dest.ContentObject = contentObject;
    }
}

/// <summary>
/// Process "GTSTT" message from device
/// </summary>
/// <param name="data">source data in QueclinkReceivedData structure</param>
/// <param name="dest">object to set properties of QueclinkProcessedData structure</param>
private static void processGTSTT(QueclinkReceivedData data, QueclinkProcessedData dest)
{
    string text = data.ToASCII();
    Match match = _rgxGtStt.Match(text);
    if (match.Success)
    {
        dynamic contentObject = new ExpandoObject();

        processCommonFields(match, contentObject);

        dest.ContentObject = contentObject;
    }
}

    }
}
