/*
 * Decodes a compact heartbeat payload into GSM, GPS and battery fields plus a readable summary on
 * the destination's content object.
 */
using System;
using Microsoft.EntityFrameworkCore;
using NodaTime;
using NLog;
using NLog.Config;
using NLog.LayoutRenderers;

namespace QuariVan
{
    public partial class TramigoM2Mv2Processor : TramigoProcessor
    {
        /// <summary>
        /// Expects at least four bytes, or the indexing throws IndexOutOfRangeException.
        /// </summary>
        public static void processCompactHeartbeatReport(byte[] bytes, TramigoProcessedData dest)
        {
            byte version = bytes[0];
            int GsmSignalQuality = (int)bytes[1];
            dest.ContentObject.GsmSignalQuality = GsmSignalQuality;
            dest.ContentObject.Type = 0;
            int GpsSignalQuality = (int)bytes[2];
            dest.ContentObject.GpsSignalQuality = GpsSignalQuality;
            int BatteryLevel = (int)bytes[3];
            dest.ContentObject.BatteryLevel = BatteryLevel;
            // Bytes 80, 60, 90 at positions 1–3 give "GPS: 60%, GSM: 80%, battery: 90%"; raw 0–255
            // values are printed unclamped.
            String message = String.Format("GPS: {0}%, GSM: {1}%, battery: {2}%", GpsSignalQuality, GsmSignalQuality, BatteryLevel);
            dest.ContentObject.Info_Details = message;
        }
    }
}
