/*
 * Each method turns one received message into a dynamic content object. It reads the raw data as
 * ASCII text and matches it against that message type's regex. On a match it builds an
 * ExpandoObject and stores it in dest.ContentObject. On no match, dest is left untouched, so no
 * content is set. Five of the methods share the same body, differing only in the regex used. The
 * heartbeat handler instead fills in its own fields.
 */
using Newtonsoft.Json;
using System;
using System.Net.Sockets;
using NLog;
using System.Dynamic;
using System.Text.RegularExpressions;

namespace QuariVan
{
    public partial class QueclinkProcessor : TMProcessor
    {
        /// <summary>
        /// The match and a fresh expando go to processCommonFields. Whatever members it adds are
        /// what callers later read from dest.ContentObject.
        /// </summary>
        private static void processGTOPN(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            var strData = data.ToASCII();
            var match = _rgxGtOpn.Match(strData);
            if (match.Success)
            {
                dynamic content = new ExpandoObject();
                processCommonFields(match, content);
                dest.ContentObject = content;
            }
        }

        private static void processGTOPF(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            var strData = data.ToASCII();
            var match = _rgxGtOpf.Match(strData);
            if (match.Success)
            {
                dynamic content = new ExpandoObject();
                processCommonFields(match, content);
                dest.ContentObject = content;
            }
        }

        private static void processGTJES(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            var strData = data.ToASCII();
            var match = _rgxGtJes.Match(strData);
            if (match.Success)
            {
                dynamic content = new ExpandoObject();
                processCommonFields(match, content);
                dest.ContentObject = content;
            }
        }

        private static void processGTOER(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            var strData = data.ToASCII();
            var match = _rgxGtOer.Match(strData);
            if (match.Success)
            {
                dynamic content = new ExpandoObject();
                processCommonFields(match, content);
                dest.ContentObject = content;
            }
        }

        private static void processGTOSM(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            var strData = data.ToASCII();
            var match = _rgxGtOsm.Match(strData);
            if (match.Success)
            {
                dynamic content = new ExpandoObject();
                processCommonFields(match, content);
                dest.ContentObject = content;
            }
        }

        /// <summary>
        /// This handler skips processCommonFields, so its content carries only the send-time and
        /// count fields set here.
        /// </summary>
        private static void processGTHBD(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            var strData = data.ToASCII();
            var match = _rgxGtHbd.Match(strData);
            if (match.Success)
            {
                dynamic content = new ExpandoObject();
                // Group.ToString returns an empty string when the named group did not take part in
                // the match, which the check below guards against.
                content.UtcSendTimeStr = match.Groups["SendTime"].ToString();
                // UtcSendTimeObject is added only when the text is present and valid. Reading it
                // on an ExpandoObject that lacks it throws at runtime, so consumers must allow for
                // its absence.
                if (!string.IsNullOrEmpty(content.UtcSendTimeStr) && Helper.IsValidYYYYMMDDHHmmssToDateTime(content.UtcSendTimeStr))
                    content.UtcSendTimeObject = Helper.YYYYMMDDHHmmssToDateTime(content.UtcSendTimeStr, DateTimeKind.Utc);
                content.CountNumberHexStr = match.Groups["CountNumber"].ToString();
                // The original hex text is kept beside the bytes from Helper.HexToBytes.
                content.CountNumberHex = Helper.HexToBytes(content.CountNumberHexStr);
                dest.ContentObject = content;
            }
        }
    }
}
