/*
 * Decodes Queclink device-info replies. Each handler renders the received bytes as ASCII and
 * matches them against its own pre-built regex. On a match it replaces dest.ContentObject with a
 * fresh ExpandoObject. Only the version reply copies captured fields into that object; the other
 * handlers attach an empty one. When the regex fails, dest is left as it was.
 */
namespace QuariVan
{
    using System;
    using System.Dynamic;
    using System.Text.RegularExpressions;
    using Newtonsoft.Json;
    using NLog;
    using NLog.LayoutRenderers;
    using Npgsql;
    using NodaTime;
    using Microsoft.EntityFrameworkCore;
    using System.Data.Common;
    using NodaTime.TimeZones;
    using NodaTime.Extensions;
    using StackExchange.Redis;
    public partial class QueclinkProcessor : TMProcessor
    {
        /// <summary>
        /// The object is created even though no groups are read, so a matched reply still yields an
        /// empty dynamic object instead of leaving ContentObject as it was.
        /// </summary>
        private static void processGTCID(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            var gtcidString = data.ToASCII();
            var matches = _rgxGtCid.Match(gtcidString);
            if (matches.Success)
            {
                dynamic contentObject = new ExpandoObject();
                dest.ContentObject = contentObject;
            }
        }
        private static void processGTCSQ(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            var gtcsqString = data.ToASCII();
            var matches = _rgxGtCsq.Match(gtcsqString);
            if (matches.Success)
            {
                dynamic contentObject = new ExpandoObject();
                dest.ContentObject = contentObject;
            }
        }
        private static void processGTVER(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            var gtverString = data.ToASCII();
            var matches = _rgxGtVer.Match(gtverString);
            if (matches.Success)
            {
                dynamic contentObject = new ExpandoObject();
                dest.ContentObject = contentObject;
                // Members are added only for groups that captured, so readers of this
                // ExpandoObject must check that a member exists before using it.
                if (matches.Groups["SoftwareVersion"].Success)
                {
                    contentObject.SoftwareVersionHexStr = matches.Groups["SoftwareVersion"].ToString();
                    if (!String.IsNullOrEmpty(contentObject.SoftwareVersionHexStr))
                    {
                        byte[] softwareVersionBytes = Helper.HexToBytes(contentObject.SoftwareVersionHexStr);
                        string softwareVersion = "";
                        // Each decoded byte is written as a decimal of at least two digits and the
                        // results are joined. For example, bytes 0x01 and 0x0A give "0110", while
                        // 0x7F gives "127", so the output length per byte is not fixed.
                        foreach (byte versionByte in softwareVersionBytes)
                        {
                            softwareVersion += versionByte.ToString("D2");
                        }
                        contentObject.SoftwareVersion = softwareVersion;
                    }
                }
                // HardwareVersion is kept as the raw captured text, unlike the software version,
                // which is re-encoded above.
                if (matches.Groups["HardwareVersion"].Success) contentObject.HardwareVersion = matches.Groups["HardwareVersion"].ToString();
                if (matches.Groups["SendTime"].Success)
                {
                    contentObject.UtcSendTimeStr = matches.Groups["SendTime"].ToString();
                    // The parsed time is set only when the text passes the YYYYMMDDHHmmss check,
                    // so UtcSendTimeStr can exist without UtcSendTimeObject. The resulting
                    // DateTime carries DateTimeKind.Utc.
                    if (!String.IsNullOrEmpty(contentObject.UtcSendTimeStr) && Helper.IsValidYYYYMMDDHHmmssToDateTime(contentObject.UtcSendTimeStr))
                        contentObject.UtcSendTimeObject = Helper.YYYYMMDDHHmmssToDateTime(contentObject.UtcSendTimeStr, DateTimeKind.Utc);
                }
            }
        }
        private static void processGTBAT(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            var gtbatString = data.ToASCII();
            var matches = _rgxGtBat.Match(gtbatString);
            if (matches.Success)
            {
                dynamic contentObject = new ExpandoObject();
                dest.ContentObject = contentObject;
            }
        }
        private static void processGTTMZ(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            var gttmzString = data.ToASCII();
            var matches = _rgxGtTmz.Match(gttmzString);
            if (matches.Success)
            {
                dynamic contentObject = new ExpandoObject();
                dest.ContentObject = contentObject;
            }
        }
        private static void processGTGSV(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            var gtgsvString = data.ToASCII();
            var matches = _rgxGtGsv.Match(gtgsvString);
            if (matches.Success)
            {
                dynamic contentObject = new ExpandoObject();
                dest.ContentObject = contentObject;
            }
        }
        /// <summary>
        /// As with the other non-version replies, a match only attaches an empty object, and none
        /// of the regex groups are copied.
        /// </summary>
        private static void processGTATI(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            var gtatiString = data.ToASCII();
            var matches = _rgxGtAti.Match(gtatiString);
            if (matches.Success)
            {
                dynamic contentObject = new ExpandoObject();
                dest.ContentObject = contentObject;
            }
        }
    }
}
