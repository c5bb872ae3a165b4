/*
 * Holds the regular expressions for TKStar bracketed frames and their content: LK heartbeats, UD
 * location reports, UD2 blind-spot reports and AL alarms. Process returns null for every input, so
 * no ProcessedData comes out of this processor.
 */
using QuariVan.EF;

namespace QuariVan
{
    public class TKStarProcessor : TMProcessor
    {
        #region pattern
        /// <summary>
        /// Matches a whole frame shaped like [XX*123*00A4*...]: two characters of FW, a decimal
        /// device id, four hex digits of length, then the content; Content is lazy, but the closing
        /// ] is anchored to the end, so it runs to the last bracket.
        /// </summary>
        public const string PAYLOAD_PATTERN = @"^\[(?<FW>.{2})\*(?<DeviceID>\d+?)\*(?<Length>[0-9A-Fa-f]{4})\*(?<Content>.*?)]$";
        #endregion

        #region pattern heartbeat
        /// <summary>
        /// LK heartbeats come in three anchored shapes: bare LK, LK with steps and battery, and
        /// that plus one Acc digit; battery may be empty.
        /// </summary>
        public const string LINK1_PATTERN = @"^(?<Keyword>LK)$";
        public const string LINK2_PATTERN = @"^(?<Keyword>LK),(?<StepsNumber>\d+?),(?<BatteryPercentage>\d*?)$";
        public const string LINK3_PATTERN = @"^(?<Keyword>LK),(?<StepsNumber>\d+?),(?<BatteryPercentage>\d*?),(?<Acc>\d)$";
        #endregion

        #region device report pattern (example)
        /// <summary>
        /// Every field is comma-delimited and the pattern is anchored at both ends, so a report
        /// with a field too many or too few fails entirely; Date and Time need exactly six digits,
        /// and Located and LatitudeMark one character each.
        /// </summary>
        public const string LOCATION_PATTERN = @"^(?<Keyword>UD),(?<Date>\d{6}),(?<Time>\d{6}),(?<Located>.),(?<Latitude>[\d\.]*?),(?<LatitudeMark>.),(?<Longitude>[\d\.]*?),(?<LongitudeMark>.*?),(?<Speed>[\d\.]*?),(?<Direction>[\d\.]*?),(?<Altitude>[\d\.]*?),(?<SatelliteNumbers>\d*?),(?<GSMSignalStrength>\d*?),(?<Batteries>\d*?),(?<StepsNumber>\d*?),(?<RollNumber>\d*?),(?<TerminalStatus>[0-9A-Fa-f]*?),(?<LBSStationNumbers>\d*?),(?<ConnectLBSStation>\d*?),(?<MCCCountryCode>\d*?),(?<MNCNetworkNumber>\d*?),(?<LBSAreaCode>\d*?),(?<LBSCode>\d*?),(?<LBSSignalStrength>\d*?),(?<LBS1AreaCode>\d*?),(?<LBS1Code>\d*?),(?<LBS1SignalStrength>\d*?),(?<LBS2AreaCode>\d*?),(?<LBS2Code>\d*?),(?<LBS2SignalStrength>\d*?),(?<LBS3AreaCode>\d*?),(?<LBS3Code>\d*?),(?<LBS3SignalStrength>\d*?)$";
        #endregion

        #region device report pattern UD2 (example)
        /// <summary>
        /// Same field list as LOCATION_PATTERN, only the keyword is UD2.
        /// </summary>
        public const string BLIND_SPOT_PATTERN = @"^(?<Keyword>UD2),(?<Date>\d{6}),(?<Time>\d{6}),(?<Located>.),(?<Latitude>[\d\.]*?),(?<LatitudeMark>.),(?<Longitude>[\d\.]*?),(?<LongitudeMark>.*?),(?<Speed>[\d\.]*?),(?<Direction>[\d\.]*?),(?<Altitude>[\d\.]*?),(?<SatelliteNumbers>\d*?),(?<GSMSignalStrength>\d*?),(?<Batteries>\d*?),(?<StepsNumber>\d*?),(?<RollNumber>\d*?),(?<TerminalStatus>[0-9A-Fa-f]*?),(?<LBSStationNumbers>\d*?),(?<ConnectLBSStation>\d*?),(?<MCCCountryCode>\d*?),(?<MNCNetworkNumber>\d*?),(?<LBSAreaCode>\d*?),(?<LBSCode>\d*?),(?<LBSSignalStrength>\d*?),(?<LBS1AreaCode>\d*?),(?<LBS1Code>\d*?),(?<LBS1SignalStrength>\d*?),(?<LBS2AreaCode>\d*?),(?<LBS2Code>\d*?),(?<LBS2SignalStrength>\d*?),(?<LBS3AreaCode>\d*?),(?<LBS3Code>\d*?),(?<LBS3SignalStrength>\d*?)$";
        #endregion

        #region device report pattern alarm (example)
        /// <summary>
        /// Same fields as the location report with keyword AL, plus a trailing Alarm field of
        /// digits.
        /// </summary>
        public const string ALARM_PATTERN = @"^(?<Keyword>AL),(?<Date>\d{6}),(?<Time>\d{6}),(?<Located>.),(?<Latitude>[\d\.]*?),(?<LatitudeMark>.),(?<Longitude>[\d\.]*?),(?<LongitudeMark>.*?),(?<Speed>[\d\.]*?),(?<Direction>[\d\.]*?),(?<Altitude>[\d\.]*?),(?<SatelliteNumbers>\d*?),(?<GSMSignalStrength>\d*?),(?<Batteries>\d*?),(?<StepsNumber>\d*?),(?<RollNumber>\d*?),(?<TerminalStatus>[0-9A-Fa-f]*?),(?<LBSStationNumbers>\d*?),(?<ConnectLBSStation>\d*?),(?<MCCCountryCode>\d*?),(?<MNCNetworkNumber>\d*?),(?<LBSAreaCode>\d*?),(?<LBSCode>\d*?),(?<LBSSignalStrength>\d*?),(?<LBS1AreaCode>\d*?),(?<LBS1Code>\d*?),(?<LBS1SignalStrength>\d*?),(?<LBS2AreaCode>\d*?),(?<LBS2Code>\d*?),(?<LBS2SignalStrength>\d*?),(?<LBS3AreaCode>\d*?),(?<LBS3Code>\d*?),(?<LBS3SignalStrength>\d*?),(?<Alarm>\d*?)$";
        #endregion
        private static NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        public override ProcessedData Process(TMClientReceivedData data)
        {
            return null;
        }
    }
}
