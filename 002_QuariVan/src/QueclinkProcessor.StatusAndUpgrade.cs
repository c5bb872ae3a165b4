/*
 * Turns five kinds of received device messages into content objects by decoding each message's
 * bytes as ASCII text and matching it against that message kind's own regex. When the regex
 * matches, a new ExpandoObject becomes the destination's content. For the GSS and RMD messages,
 * the shared processCommonFields helper fills it from the match first, while the UPC, EUC and CRD
 * handlers attach it empty. When a match fails, dest is left unchanged.
 */
using System.Dynamic;
using System.Net.Sockets;
using System.Timers;
using System.Text.RegularExpressions;
using NodaTime;
using NLog;
using static QuariVan.QueclinkProcessedData;

namespace QuariVan
{
    public partial class QueclinkProcessor : TMProcessor
    {
        private static void processGTGSS (QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            var str = data.ToASCII ();
            var match = _rgxGtGss.Match (str);
            // A failed match leaves dest.ContentObject as it was, with no error raised.
            if (match.Success) {
                dynamic logdata = new ExpandoObject ();
                // The match is read into the expando before the expando is attached to dest.
                processCommonFields (match, logdata);
                dest.ContentObject = logdata;
            }
        }

        private static void processGTRMD (QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            var str = data.ToASCII ();
            var match = _rgxGtRmd.Match (str);
            if (match.Success) {
                dynamic logdata = new ExpandoObject ();
                processCommonFields (match, logdata);
                dest.ContentObject = logdata;
            }
        }

        private static void processGTUPC (QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            var str = data.ToASCII ();
            var match = _rgxGtUpc.Match (str);
            if (match.Success) {
                dynamic logdata = new ExpandoObject ();
                // Nothing from the match is copied, so the content only records that the text
                // matched.
                dest.ContentObject = logdata;
            }
        }

        private static void processGTEUC (QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            var str = data.ToASCII ();
            var match = _rgxGtEuc.Match (str);
            if (match.Success) {
                dynamic logdata = new ExpandoObject ();
                dest.ContentObject = logdata;
            }
        }

        private static void processGTCRD (QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            var str = data.ToASCII ();
            var match = _rgxGtCrd.Match (str);
            if (match.Success) {
                dynamic logdata = new ExpandoObject ();
                dest.ContentObject = logdata;
            }
        }
    }
}
