/*
 * Matches a packet's ASCII text against _rgxGtPna and, on success, sets dest.ContentObject to an
 * expando holding the send-time string plus, if valid, its UTC DateTime; a failed match leaves
 * dest untouched.
 */
using NLog;

using System;
using System.Dynamic;
using System.Timers;
using System.Data.SqlTypes;
using System.Text.RegularExpressions;


namespace QuariVan
{
    public partial class QueclinkProcessor : TMProcessor
    {
        private static void processGTPNA(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            string text = data.ToASCII();
            Match match = _rgxGtPna.Match(text);

            if (match.Success)
            {
                dynamic exo = new ExpandoObject();

                exo.UtcSendTimeStr = match.Groups["SendTime"].ToString();

                // When the string is empty or invalid, UtcSendTimeObject is never added, so
                // readers of the expando must check for it.
                if (!string.IsNullOrEmpty(exo.UtcSendTimeStr) && Helper.IsValidYYYYMMDDHHmmssToDateTime(exo.UtcSendTimeStr))
                {
                    exo.UtcSendTimeObject = Helper.YYYYMMDDHHmmssToDateTime(exo.UtcSendTimeStr, DateTimeKind.Utc);
                }

                dest.ContentObject = exo;
            }
        }
    }
}
