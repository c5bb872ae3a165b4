/*
 * Defines regular expressions for a bracketed, star-separated text message and its comma-separated
 * contents, plus a processor whose Process returns null for every input. PAYLOAD_PATTERN splits
 * the outer frame into FW, DeviceID, Length and Content. Each other pattern matches one Content
 * form by its leading keyword: LK link messages with zero, two or three further fields, UD
 * location reports, UD2 blind-spot reports and AL alarm reports.
 */
using NLog;

namespace QuariVan;

/// <summary>
/// For the sample frame in the comment below, PAYLOAD_PATTERN captures FW GW, DeviceID
/// 01410000024385, Length 0e36 and Content LK,4348,009. LINK2_PATTERN then splits that Content into
/// StepsNumber 4348 and BatteryPercentage 009. A fourth single-digit field would fail LINK2 and
/// match LINK3 instead, because BatteryPercentage cannot contain a comma.
/// </summary>
public class TKStarProcessor:TMProcessor
{
    // [GW*01410000024385*0e36*LK,4348,009]
    public const string PAYLOAD_PATTERN =
        @"^\[(?<FW>.{2})\*(?<DeviceID>\d+?)\*(?<Length>[0-9A-Fa-f]{4})\*(?<Content>.*?)]$";

    // LK (4bytes)
    public const string LINK1_PATTERN = $"^(?<Keyword>LK)$";

    // LK,steps number(4 bytes),battery percentage (3 bytes)
    public const string LINK2_PATTERN = $"^(?<Keyword>LK),(?<StepsNumber>\\d+?),(?<BatteryPercentage>\\d*?)$";

    // LK,steps number(4 bytes),battery percentage (3 bytes),ACC indicator (hardware version with ACC detection function only)
    public const string LINK3_PATTERN =
        $"^(?<Keyword>LK),(?<StepsNumber>\\d+?),(?<BatteryPercentage>\\d*?),(?<Acc>\\d)$";

    //UD,GPS data, LBS data, Temperature 1, Temperature 2, heart rate, blood pressure, blood oxygen,pedometer, sports status, sleep status
    public const string LOCATION_PATTERN =
        $"^(?<Keyword>UD),(?<Date>\\d{{6}}),(?<Time>\\d{{6}}),(?<Located>.),(?<Latitude>[\\d\\.]*?),(?<LatitudeMark>.),(?<Longitude>[\\d\\.]*?),(?<LongitudeMark>.*?),(?<Speed>[\\d\\.]*?),(?<Direction>[\\d\\.]*?),(?<Altitude>[\\d\\.]*?),(?<SatelliteNumbers>\\d*?),(?<GSMSignalStrength>\\d*?),(?<Batteries>\\d*?),(?<StepsNumber>\\d*?),(?<RollNumber>\\d*?),(?<TerminalStatus>[0-9A-Fa-f]*?),(?<LBSStationNumbers>\\d*?),(?<ConnectLBSStation>\\d*?),(?<MCCCountryCode>\\d*?),(?<MNCNetworkNumber>\\d*?),(?<LBSAreaCode>\\d*?),(?<LBSCode>\\d*?),(?<LBSSignalStrength>\\d*?),(?<LBS1AreaCode>\\d*?),(?<LBS1Code>\\d*?),(?<LBS1SignalStrength>\\d*?),(?<LBS2AreaCode>\\d*?),(?<LBS2Code>\\d*?),(?<LBS2SignalStrength>\\d*?),(?<LBS3AreaCode>\\d*?),(?<LBS3Code>\\d*?),(?<LBS3SignalStrength>\\d*?)$";

    /// <summary>
    /// Same field list as LOCATION_PATTERN, keyed by UD2; ALARM_PATTERN repeats it under AL with
    /// one trailing Alarm field. Date and Time must be six digits each, but most lazy numeric
    /// fields may be empty. A report with blank values between commas still matches, as long as the
    /// comma count is exact.
    /// </summary>
    public const string BLIND_SPOT_PATTERN =
        $"^(?<Keyword>UD2),(?<Date>\\d{{6}}),(?<Time>\\d{{6}}),(?<Located>.),(?<Latitude>[\\d\\.]*?),(?<LatitudeMark>.),(?<Longitude>[\\d\\.]*?),(?<LongitudeMark>.*?),(?<Speed>[\\d\\.]*?),(?<Direction>[\\d\\.]*?),(?<Altitude>[\\d\\.]*?),(?<SatelliteNumbers>\\d*?),(?<GSMSignalStrength>\\d*?),(?<Batteries>\\d*?),(?<StepsNumber>\\d*?),(?<RollNumber>\\d*?),(?<TerminalStatus>[0-9A-Fa-f]*?),(?<LBSStationNumbers>\\d*?),(?<ConnectLBSStation>\\d*?),(?<MCCCountryCode>\\d*?),(?<MNCNetworkNumber>\\d*?),(?<LBSAreaCode>\\d*?),(?<LBSCode>\\d*?),(?<LBSSignalStrength>\\d*?),(?<LBS1AreaCode>\\d*?),(?<LBS1Code>\\d*?),(?<LBS1SignalStrength>\\d*?),(?<LBS2AreaCode>\\d*?),(?<LBS2Code>\\d*?),(?<LBS2SignalStrength>\\d*?),(?<LBS3AreaCode>\\d*?),(?<LBS3Code>\\d*?),(?<LBS3SignalStrength>\\d*?)$";

    // AL,Alert event(2 bytes),GPS data, LBS data, Temperature 1, Temperature 2, heart rate, blood pressure, blood oxygen,pedometer, sports status, sleep status, 
    // SOS all day is long,contact: 00,health description is 00
    public const string ALARM_PATTERN =
        $"^(?<Keyword>AL),(?<Date>\\d{{6}}),(?<Time>\\d{{6}}),(?<Located>.),(?<Latitude>[\\d\\.]*?),(?<LatitudeMark>.),(?<Longitude>[\\d\\.]*?),(?<LongitudeMark>.*?),(?<Speed>[\\d\\.]*?),(?<Direction>[\\d\\.]*?),(?<Altitude>[\\d\\.]*?),(?<SatelliteNumbers>\\d*?),(?<GSMSignalStrength>\\d*?),(?<Batteries>\\d*?),(?<StepsNumber>\\d*?),(?<RollNumber>\\d*?),(?<TerminalStatus>[0-9A-Fa-f]*?),(?<LBSStationNumbers>\\d*?),(?<ConnectLBSStation>\\d*?),(?<MCCCountryCode>\\d*?),(?<MNCNetworkNumber>\\d*?),(?<LBSAreaCode>\\d*?),(?<LBSCode>\\d*?),(?<LBSSignalStrength>\\d*?),(?<LBS1AreaCode>\\d*?),(?<LBS1Code>\\d*?),(?<LBS1SignalStrength>\\d*?),(?<LBS2AreaCode>\\d*?),(?<LBS2Code>\\d*?),(?<LBS2SignalStrength>\\d*?),(?<LBS3AreaCode>\\d*?),(?<LBS3Code>\\d*?),(?<LBS3SignalStrength>\\d*?),(?<Alarm>\\d*?)$";
    private static NLog.ILogger logger = LogManager.GetCurrentClassLogger();
    
    public override ProcessedData Process(TMClientReceivedData data)
    {
        return null;

    }
}
