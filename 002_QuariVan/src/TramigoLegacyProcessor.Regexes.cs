/*
 * Static regular expressions that split the comma-separated text messages of a tracking unit into
 * named groups, all of the form "Name: header, fields..., timestamp". Most location patterns share
 * one tail: an optional "distance unit bearing" prefix, up to three landmark parts and an optional
 * two-letter code, latitude, longitude, then either "direction ... speed unit" or free
 * old-position text, an optional "-0.125 G" acceleration, and the timestamp. Every field is static
 * and built once when the type is initialized, and a Regex instance can be matched from many
 * threads at once. The fields only define the patterns; the code that matches messages chooses
 * which one to run and reads the named groups.
 */
using System;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using NLog;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using StackExchange.Redis;
using NodaTime;
using NodaTime.Extensions;
using System.Web;

namespace QuariVan;

public partial class TramigoLegacyProcessor : TramigoProcessor
{
    /// <summary>
    /// "DRIVER_NAME_LITERAL" is a placeholder that _rgxStatusWithDriverReport replaces before
    /// compiling. The GPS, GSM and battery percentages are each read from a "label: number%" field,
    /// and GPRS is optional. The driver appears as "driver: name (id)", then a free reports field,
    /// then latitude, longitude and the timestamp.
    /// </summary>
    private static String PATTERN_STATUS_WITH_DRIVER_REPORT = @"^(?<Name>[^:]*?): (?<Status>[^,]*?), (?:(?<GPS>.*: (?<GpsSignalQuality>(?:\d+|[^,]*?)?)?)?)%?, (?:(?<GSM>.*: (?<GsmSignalQuality>\d+?)?)?)%(?:\s?.*?, ?)(?:(?<GPRS>.*: (?<GPRSValue>[^,]*?)?), ?)?(?:(?<Battery>.*: (?<BatteryLevel>\d+?)?)?)%\s?.*?, (?<DriverName>(:?" + "DRIVER_NAME_LITERAL" + @"):[^,]*?) \((?<DriverID>[^,]*?)\), (?:(?<Reports>.*?)?), (?<Latitude>-?[1-9]?\d\.\d{1,6}),[^,]*?(?<Longitude>-?[1-8]?\d{1,2}\.\d{1,6}),[^,]*?(?<TimeStamp>[0-2]?\d:[0-5]?\d(:?([0-5]?\d)) \w{3} [1-3]?\d)";

    /// <summary>
    /// Fields must appear in exactly this order, each as "Label: value", with the three trip
    /// counters separated by spaces rather than commas. Each value is any text without a comma, so
    /// it is captured as a string, not as a number.
    /// </summary>
    private static String PATTERN_SYSTEM_STATUS = @"^(?<Name>[^:]*?): SystemStatus .*? (NormalResets: (?<NormalResets>[^,]*?)), (GPSAvgSignal: (?<GPSAvgSignal>[^,]*?)), (SMS sent: (?<SMSSent>[^,]*?)), (GSMAvgSignal: (?<GSMAvgSignal>[^,]*?)), (BatLevel: (?<BatLevel>[^,]*?)), (TripsByIG: (?<TripsByIG>[^,]*?)) (Shock: (?<TripsByShock>[^,]*?)) (GPS: (?<TripsByGPS>[^,]*?)) (Total: (?<TripsTotal>[^,]*?)), (Disable: (?<Disable>[^,]*?)), (IgnitionOnPeriod: (?<IgnitionOnPeriod>[^,]*?)), (Odometer: (?<Odometer>[^,]*?)), (GSMReset: (?<GSMReset>[^,]*?)), (GSMErrorReset: (?<GSMErrorReset>[^,]*?)), (ShockCount: (?<ShockCount>[^,]*?)), (?<TimeStamp>[0-2]?\d:[0-5]?\d(:?([0-5]?\d)) \w{3} [1-3]?\d)";

    /// <summary>
    /// The CFG and GPSAvgSignal fields both capture into GPSAvgSignal, and AvgTimeConnected appears
    /// twice. .NET merges groups that share a name, and Groups[name].Value returns the last
    /// capture, so the later field's text is what gets read.
    /// </summary>
    private static String PATTERN_SYSTEM_STATUS_ALL = @"^(?<Name>[^:]*?): SystemStatus .*? (NormalResets: (?<NormalResets>[^,]*?)), (CFG: (?<GPSAvgSignal>[^,]*?)) (GPSAvgSignal: (?<GPSAvgSignal>[^,]*?)), (GPRSReconnect: (?<GPRSReconnect>[^,]*?)) (PacketsSent: (?<PacketsSent>[^,]*?)), (SMS sent: (?<SMSSent>[^,]*?)), (unsent: (?<SMSUnsent>[^,]*?)), (AvgTimeConnected: (?<AvgTimeConnected>[^,]*?)), (GSMAvgSignal: (?<GSMAvgSignal>[^,]*?)) (AvgTimeConnected: (?<AvgTimeConnected>[^,]*?)) (AvgTimeDisconnected: (?<AvgTimeDisconnected>[^,]*?)), (MCUTemp: (?<MCUTemp>[^,]*?)), (BatLevel: (?<BatLevel>[^,]*?)), (TripsByIG: (?<TripsByIG>[^,]*?)) (Shock: (?<TripsByShock>[^,]*?)) (GPS: (?<TripsByGPS>[^,]*?)) (Total: (?<TripsTotal>[^,]*?)), (Disable: (?<Disable>[^,]*?)), (IgnitionOnPeriod: (?<IgnitionOnPeriod>[^,]*?)), (FixOdometer: (?<FixOdometer>[^,]*?)), (Odometer: (?<Odometer>[^,]*?)), (GSMReset: (?<GSMReset>[^,]*?)), (GSMErrorReset: (?<GSMErrorReset>[^,]*?)), (ShockCount: (?<ShockCount>[^,]*?)), (PGOOD: (?<PGOOD>[^,]*?)),\s?(?<TimeStamp>[0-2]?\d:[0-5]?\d(:?([0-5]?\d)) \w{3} [1-3]?\d)";

    /// <summary>
    /// Header1 and Header2 can each contain up to three comma-separated parts, matched lazily. The
    /// analog block reads like "Analog: 42.5 L (60%) (10% ..., 5 min)" and yields the fuel value,
    /// its unit, the current percentage, the percentage limit and the time limit with its unit.
    /// </summary>
    private static String PATTERN_FUEL_THEFT = @"^(?<Name>[^:]*?): (?<Header1>[^,]*?(?:, ?[^,]*?){0,2}?), (?<Header2>[^,]*?(?:, ?[^,]*?){0,2}?), (?<Analog>Analog: (?<AnalogFuel>\d+?\.?\d+) (?<AnalogFuelUnit>.*?) \((?<AnalogPercentage>\d+)%\)) \((?<AnalogPercentageLimit>\d+)% .*?, (?<AnalogTimeLimit>\d+) (?<AnalogTimeLimitUnit>.+?)\), (?<AdditionalInfo>[^,]*?), (?:(?:(?<Dist>\d{0,4}\.\d{0,2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?)?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?),)?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\d\.\d{1,6}),[^,]*?(?<Long>-?[1-8]?\d{1,2}\.\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\d{1,3}) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\d{1,2}\.\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\d:[0-5]?\d(:?([0-5]?\d)) \w{3} [1-3]?\d)";
    /// <summary>
    /// Identical to PATTERN_FUEL_THEFT except that the reading is the literal "Analog: error". This
    /// pattern has no AnalogFuel, AnalogFuelUnit or AnalogPercentage groups, so reading those
    /// groups on its match yields empty values.
    /// </summary>
    private static String PATTERN_FUEL_THEFT_ERROR = @"^(?<Name>[^:]*?): (?<Header1>[^,]*?(?:, ?[^,]*?){0,2}?), (?<Header2>[^,]*?(?:, ?[^,]*?){0,2}?), (?<Analog>Analog: error) \((?<AnalogPercentageLimit>\d+)% .*?, (?<AnalogTimeLimit>\d+) (?<AnalogTimeLimitUnit>.+?)\), (?<AdditionalInfo>[^,]*?), (?:(?:(?<Dist>\d{0,4}\.\d{0,2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?)?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?),)?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\d\.\d{1,6}),[^,]*?(?<Long>-?[1-8]?\d{1,2}\.\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\d{1,3}) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\d{1,2}\.\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\d:[0-5]?\d(:?([0-5]?\d)) \w{3} [1-3]?\d)";

    /// <summary>
    /// Matches a start block and an end block, each made of a time, an optional distance and
    /// bearing, landmark parts, latitude and longitude. These are followed by the trip time (h:mm),
    /// distance, maximum and average speed, idle time and the timestamp. Both blocks capture into
    /// the group Landmark, so Groups["Landmark"].Value holds the end landmark.
    /// </summary>
    private static Regex _rgxTripReport = new Regex(@"^(?<Name>[^:]*?): (?<Header>[^,]*?), (?:(?<DriverInfo>[^,]*?), )?[^,]*?(?<StartTime>[0-2]?\d:[0-5]?\d(:?([0-5]?\d))) (?:(?<StartDist>\d{1,4}\.\d{1,4}) (?<StartDistUnit>[A-Za-z]*?) (?<StartBearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?(?<Landmark>(?<StartLD>[^,]*?), (?:(?<StartLD2>[^,]*?), )?(?:(?<StartLD3>[^,]*?), )?(?:(?<StartLD4>[A-Z]{2}), )?)(?<StartLat>-?[1-9]?\d\.\d{1,6}),[^,]*?(?<StartLong>-?[1-8]?\d{1,2}\.\d{1,6}),[^,]*?(?<EndTime>[0-2]?\d:[0-5]?\d(:?([0-5]?\d))) (?:(?<EndDist>\d{1,4}\.\d{1,4}) (?<EndDistUnit>[A-Za-z]*?) (?<EndBrng>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?(?<Landmark>(?<EndLD>[^,]*?), (?:(?<EndLD2>[^,]*?), )?(?:(?<EndLD3>[^,]*?), )?(?:(?<EndLD4>[A-Z]{2}), )?)(?<EndLat>-?[1-9]?\d\.\d{1,6}),[^,]*?(?<EndLong>-?[1-8]?\d{1,2}\.\d{1,6}),[^,]*?(?<TripTime>\d{1,2}:[0-5]?\d),[^,]*?(?<TripDist>\d{1,4}\.\d{1,3}) (?<TripDistUnit>[^,]*?),[^,]*?(?<MaxSpd>\d{1,3}) (?<MaxSpdUnit>[^,]*?),[^,]*?(?<AvgSpd>\d{1,3}) (?<AvgSpdUnit>[^,]*?),[^,]*?(?<IdleTime>\d{1,5}:[0-5]?\d),[^,]*?(?<TStmp>[0-2]?\d:[0-5]?\d(:?([0-5]?\d)) \w{3} [1-3]?\d)", RegexOptions.Compiled);

    /// <summary>
    /// Same layout as _rgxTripReport, but each block's coordinates are taken from a link starting
    /// with "http:" after the landmark. Latitude and longitude there are separated by a plain comma
    /// or its URL-encoded form "%2C".
    /// </summary>
    private static Regex _rgxTripReportGoogleMaps = new Regex(@"^(?<Name>[^:]*?): (?<Header>[^,]*?), (?:(?<DriverInfo>[^,]*?), )?[^,]*?(?<StartTime>[0-2]?\d:[0-5]?\d(:?([0-5]?\d))) (?:(?<StartDist>\d{1,4}\.\d{1,4}) (?<StartDistUnit>[A-Za-z]*?) (?<StartBearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?(?<Landmark>(?<StartLD>[^,]*?), (?:(?<StartLD2>[^,]*?), )?(?:(?<StartLD3>[^,]*?), )?(?:(?<StartLD4>[A-Z]{2}), )?)http:.*?(?<StartLat>-?[1-9]?\d\.\d{1,6})(%2C|,)(?<StartLong>-?[1-8]?\d{1,2}\.\d{1,6})\s*,[^,]*?(?<EndTime>[0-2]?\d:[0-5]?\d(:?([0-5]?\d))) (?:(?<EndDist>\d{1,4}\.\d{1,4}) (?<EndDistUnit>[A-Za-z]*?) (?<EndBrng>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?(?<Landmark>(?<EndLD>[^,]*?), (?:(?<EndLD2>[^,]*?), )?(?:(?<EndLD3>[^,]*?), )?(?:(?<EndLD4>[A-Z]{2}), )?)http:.*?(?<EndLat>-?[1-9]?\d\.\d{1,6})(%2C|,)*?(?<EndLong>-?[1-8]?\d{1,2}\.\d{1,6})\s*,[^,]*?(?<TripTime>\d{1,2}:[0-5]?\d),[^,]*?(?<TripDist>\d{1,4}\.\d{1,3}) (?<TripDistUnit>[^,]*?),[^,]*?(?<MaxSpd>\d{1,3}) (?<MaxSpdUnit>[^,]*?),[^,]*?(?<AvgSpd>\d{1,3}) (?<AvgSpdUnit>[^,]*?),[^,]*?(?<IdleTime>\d{1,5}:[0-5]?\d),[^,]*?(?<TStmp>[0-2]?\d:[0-5]?\d(:?([0-5]?\d)) \w{3} [1-3]?\d)", RegexOptions.Compiled);

    /// <summary>
    /// Between the header (up to three comma-separated parts) and the location come two optional
    /// fields, Analog and IgnOn. Each is any text without commas, so regex backtracking decides
    /// which optional field takes a given value. The distance must have exactly two decimals, for
    /// example "1.25 km NE of".
    /// </summary>
    private static Regex _rgxGenericReportWithAnalog = new Regex(@"^(?<Name>[^:]*?): (?<Header>[^,]*?(?:, [^,]*?){0,2}?), (?:(?<Analog>[^,]*?), )?(?:(?<IgnOn>[^,]*?), )?(?:(?<Dist>\d{1,4}\.\d{2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?), )?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\d\.\d{1,6}),[^,]*?(?<Long>-?[1-8]?\d{1,2}\.\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\d+(\.\d{1,2})?) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\d{1,2}\.\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\d:[0-5]?\d(:?([0-5]?\d)) \w{3} [1-3]?\d)", RegexOptions.Compiled);

    /// <summary>
    /// The header may have up to three parts, and the space after each comma is optional. The speed
    /// may carry up to two decimals, for example "N 42.5 km/h".
    /// </summary>
    private static Regex _rgxGenericReport = new Regex(@"^(?<Name>[^:]*?): (?<Header>[^,]*?(?:, ?[^,]*?){0,2}?), ?(?:(?<Dist>\d{1,4}\.\d{2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?), )?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\d\.\d{1,6}),[^,]*?(?<Long>-?[1-8]?\d{1,2}\.\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\d+(\.\d{1,2})?) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\d{1,2}\.\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\d:[0-5]?\d(:?([0-5]?\d)) \w{3} [1-3]?\d)", RegexOptions.Compiled);

    /// <summary>
    /// After the header there may be a pair of comma-separated fields, DisableInfo and
    /// DisableInfo2, which are captured together or not at all.
    /// </summary>
    private static Regex _rgxDisableOnReport = new Regex(@"^(?<Name>[^:]*?): (?<Header>[^,]*?(?:, ?[^,]*?){0,2}?),((?<DisableInfo>[^,]*), (?<DisableInfo2>[^,]*),)? ?(?:(?<Dist>\d{1,4}\.\d{2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?), )?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\d\.\d{1,6}),[^,]*?(?<Long>-?[1-8]?\d{1,2}\.\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\d+(\.\d{1,2})?) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\d{1,2}\.\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\d:[0-5]?\d(:?([0-5]?\d)) \w{3} [1-3]?\d)", RegexOptions.Compiled);

    /// <summary>
    /// A single header field, followed by an optional AdditionalInfo and distance block. The
    /// distance is looser than in the generic patterns (\d{0,4}\.\d{0,2}), so "0." or ".5" is also
    /// accepted. Speed is one to three whole digits.
    /// </summary>
    private static Regex _rgxBaseMainReport = new Regex(@"^(?<Name>[^:]*?): (?<Header>[^,]*?), ?(?:(?:(?<AdditionalInfo>[^,]*?), )?(?:(?<Dist>\d{0,4}\.\d{0,2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?)?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?),)?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\d\.\d{1,6}),[^,]*?(?<Long>-?[1-8]?\d{1,2}\.\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\d{1,3}) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\d{1,2}\.\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\d:[0-5]?\d(:?([0-5]?\d)) \w{3} [1-3]?\d)", RegexOptions.Compiled);

    /// <summary>
    /// This and the other aliases below point to the same instance as _rgxBaseMainReport. Static
    /// initializers in a file run in textual order, so _rgxBaseMainReport must stay declared above
    /// them; otherwise the aliases would be null.
    /// </summary>
    private static Regex _rgxTripStartReport = _rgxBaseMainReport;

    private static Regex _rgxMotionAlarmReport = _rgxBaseMainReport;

    private static Regex _rgxSpeedLimitReport = _rgxBaseMainReport;

    /// <summary>
    /// IgnOnPeriod is the second field, and IgnOnPeriodValue pulls the last "hh:mm:ss" or "mm:ss"
    /// run out of it. For example, "On for 01:23:45" gives "01:23:45", and "On 5:07" gives "5:07".
    /// </summary>
    private static Regex _rgxIgnitionOffReport = new Regex(@"^(?<Name>[^:]*?): (?<Header>[^,]*?), (?<IgnOnPeriod>.*?(?<IgnOnPeriodValue>(\d\d:)?\d+:\d+)[^,]*?), ?(?:(?:(?<AdditionalInfo>[^,]*?), )?(?:(?<Dist>\d{0,4}\.\d{0,2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?)?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?),)?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\d\.\d{1,6}),[^,]*?(?<Long>-?[1-8]?\d{1,2}\.\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\d{1,3}) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\d{1,2}\.\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\d:[0-5]?\d(:?([0-5]?\d)) \w{3} [1-3]?\d)"
        , RegexOptions.Compiled);

    private static Regex _rgxLowPowerReport = _rgxBaseMainReport;

    /// <summary>
    /// Like _rgxBaseMainReport, but it requires two header fields before the location.
    /// </summary>
    private static Regex _rgxLowPowerReport2 = new Regex(@"^(?<Name>[^:]*?): (?<Header>[^,]*?), (?<Header2>[^,]*?), ?(?:(?:(?<AdditionalInfo>[^,]*?), )?(?:(?<Dist>\d{0,4}\.\d{0,2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?)?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?),)?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\d\.\d{1,6}),[^,]*?(?<Long>-?[1-8]?\d{1,2}\.\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\d{1,3}) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\d{1,2}\.\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\d:[0-5]?\d(:?([0-5]?\d)) \w{3} [1-3]?\d)"
        , RegexOptions.Compiled);

    /// <summary>
    /// The optional IdleAnalog field reads like " Fuel: 12.5 L," and its value must contain a dot:
    /// ".5" and "12.5" match, but "12" does not.
    /// </summary>
    private static Regex _rgxIdleStartReport = new Regex(@"^(?<Name>[^:]*?): (?<Header>[^,]*?),(?<IdleAnalog> [^:]+: (?<AnalogValue>\d*\.\d{1,4}?)(?<AnalogUnit> [^,]+?)?,?)? (?<AdditionalInfo>[^,]*?), (?:(?:(?<Dist>\d{0,4}\.\d{0,2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?)?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?),)?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\d\.\d{1,6}),[^,]*?(?<Long>-?[1-8]?\d{1,2}\.\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\d{1,3}) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\d{1,2}\.\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\d:[0-5]?\d(:?([0-5]?\d)) \w{3} [1-3]?\d)"
        , RegexOptions.Compiled);

    /// <summary>
    /// The optional Duration field must end in a two-digit "hh:mm:ss" value, such as " Idle for
    /// 00:15:00,".
    /// </summary>
    private static Regex _rgxIdlePeriodicReport = new Regex(@"^(?<Name>[^:]*?): (?<Header>[^,]*?),(?<Duration> .+? (?<DurationValue>\d{2}:\d{2}:\d{2}?),?)? (?<AdditionalInfo>[^,]*?), (?:(?:(?<Dist>\d{0,4}\.\d{0,2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?)?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?),)?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\d\.\d{1,6}),[^,]*?(?<Long>-?[1-8]?\d{1,2}\.\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\d{1,3}) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\d{1,2}\.\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\d:[0-5]?\d(:?([0-5]?\d)) \w{3} [1-3]?\d)"
        , RegexOptions.Compiled);

    /// <summary>
    /// Combines the optional Duration of _rgxIdlePeriodicReport with the optional IdleAnalog of
    /// _rgxIdleStartReport, in that order.
    /// </summary>
    private static Regex _rgxIdleEndReport = new Regex(@"^(?<Name>[^:]*?): (?<Header>[^,]*?),(?<Duration> .+? (?<DurationValue>\d{2}:\d{2}:\d{2}?),?)?(?<IdleAnalog> [^:]+: (?<AnalogValue>\d*\.\d{1,4}?)(?<AnalogUnit> [^,]+?)?,?)? (?<AdditionalInfo>[^,]*?), (?:(?:(?<Dist>\d{0,4}\.\d{0,2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?)?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?),)?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\d\.\d{1,6}),[^,]*?(?<Long>-?[1-8]?\d{1,2}\.\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\d{1,3}) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\d{1,2}\.\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\d:[0-5]?\d(:?([0-5]?\d)) \w{3} [1-3]?\d)"
        , RegexOptions.Compiled);

    /// <summary>
    /// The optional Odometer field reads like " Odo 1234.5 km,", and OdoValue must contain a dot.
    /// The optional SpeedAnalog value may be prefixed with "&lt;" or "&gt;", which stays inside
    /// AnalogValue.
    /// </summary>
    private static Regex _rgxSpeedStartReport = new Regex(@"^(?<Name>[^:]*?): (?<Header>[^,]*?),(?<Odometer> [^,]*? (?<OdoValue>\d+\.\d{0,4}?) (?<OdoUnit>[^,]*),?)?(?<SpeedAnalog> [^:]+: (?<AnalogValue>[<>]?\d*\.\d+(?![^,]?)*?)(?<AnalogUnit>[^,]+?)?,?)? (?<AdditionalInfo>[^,]*?), (?:(?:(?<Dist>\d{0,4}\.\d{0,2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?)?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?),)?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\d\.\d{1,6}),[^,]*?(?<Long>-?[1-8]?\d{1,2}\.\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\d{1,3}) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\d{1,2}\.\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\d:[0-5]?\d(:?([0-5]?\d)) \w{3} [1-3]?\d)"
        , RegexOptions.Compiled);

    /// <summary>
    /// The pattern text is the same as _rgxIdlePeriodicReport, but this is a separate compiled
    /// instance.
    /// </summary>
    private static Regex _rgxSpeedPeriodicReport = new Regex(@"^(?<Name>[^:]*?): (?<Header>[^,]*?),(?<Duration> .+? (?<DurationValue>\d{2}:\d{2}:\d{2}?),?)? (?<AdditionalInfo>[^,]*?), (?:(?:(?<Dist>\d{0,4}\.\d{0,2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?)?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?),)?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\d\.\d{1,6}),[^,]*?(?<Long>-?[1-8]?\d{1,2}\.\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\d{1,3}) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\d{1,2}\.\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\d:[0-5]?\d(:?([0-5]?\d)) \w{3} [1-3]?\d)"
        , RegexOptions.Compiled);

    /// <summary>
    /// Duration, Odometer and SpeedAnalog are each optional but must appear in that order. Here the
    /// Odometer label needs at least one character before the value.
    /// </summary>
    private static Regex _rgxSpeedEndReport = new Regex(@"^(?<Name>[^:]*?): (?<Header>[^,]*?),(?<Duration> .+? (?<DurationValue>\d{2}:\d{2}:\d{2}?),?)?(?<Odometer> [^,]+? (?<OdoValue>\d+\.\d{0,4}?) (?<OdoUnit>[^,]*),?)?(?<SpeedAnalog> [^:]+: (?<AnalogValue>[<>]?\d*\.\d+(?![^,]?)*?)(?<AnalogUnit>[^,]+?)?,?)? (?<AdditionalInfo>[^,]*?), (?:(?:(?<Dist>\d{0,4}\.\d{0,2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?)?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?),)?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\d\.\d{1,6}),[^,]*?(?<Long>-?[1-8]?\d{1,2}\.\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\d{1,3}) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\d{1,2}\.\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\d:[0-5]?\d(:?([0-5]?\d)) \w{3} [1-3]?\d)"
        , RegexOptions.Compiled);

    /// <summary>
    /// AnalogData repeats once per " 12.34 V (56%)," entry. Volt, Unit and Percentage hold only the
    /// last entry through .Value, so the earlier entries must be read from each group's Captures
    /// collection.
    /// </summary>
    private static Regex _rgxAnalogListReport = new Regex(@"^(?<Name>[^:]*?): (?<Header>[^,]*?),(?<AnalogData>(?<Volt> \d+\.\d+\s?) (?<Unit>\w+?) (?<Percentage>\(\d+%\)?){1},{1}?)+ (?<TStmp>[0-2]?\d:[0-5]?\d(:?([0-5]?\d)) \w{3} [1-3]?\d)", RegexOptions.Compiled);

    /// <summary>
    /// After the header come two fixed fields, UserLocation and VehicleStat, followed by the shared
    /// location tail.
    /// </summary>
    private static Regex _rgxZoneReport = new Regex(@"^(?<Name>[^:]*?): (?<Header>[^,]*?(?:, [^,]*?){0,2}?), (?<UserLocation>[^,]*?), (?<VehicleStat>[^,]*?), ?(?:(?<Dist>\d{1,4}\.\d{2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?), )?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\d\.\d{1,6}),[^,]*?(?<Long>-?[1-8]?\d{1,2}\.\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\d+(\.\d{1,2})?) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\d{1,2}\.\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\d:[0-5]?\d(:?([0-5]?\d)) \w{3} [1-3]?\d)", RegexOptions.Compiled);

    /// <summary>
    /// This pattern is case-insensitive. The firmware value must contain at least one dot. The
    /// location directory can be labelled "LD" or "Landmarks", and both it and the language file
    /// carry a ",Version=x.y" suffix. IMEI and IMSI are digit runs, and any trailing text after the
    /// timestamp is allowed.
    /// </summary>
    private static Regex _rgxVersionReport = new Regex(@"^(?:(?<Name>.*):\s)(?:\w*\s\w*:\s(?<Firmware>\w*(?:\.\w*)+?),\s)(?:(LD|Landmarks)\:\s(?<LocationDirectory>(?<LocationDirectoryName>.*?),\s?Version=(?<LocationDirectoryVersion>\d{1,2}\.\d{1,2})\,\s*?))\s*?(?:LF:\s(?<LanguageFile>(?<LanguageFileName>.*?),Version=(?<LanguageFileVersion>\d+?\.\d+?),))\s*?(?:GSM:\s(?<GSM>[^,]*)),\s*?(?:IMEI:\s(?<IMEI>\d*)),\s*?(?:IMSI:\s(?<IMSI>\d*)),\s(?<Timestamp>[0-2]?\d:[0-5]?\d(:?([0-5]?\d)) \w{3} [1-3]?\d).*(EOF)?$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// The placeholder is replaced with "driver" once, while the type is initialized. IgnoreCase
    /// then lets the pattern match "Driver:" as well. PATTERN_STATUS_WITH_DRIVER_REPORT must be
    /// declared above this field, because a null pattern makes the Regex constructor throw and type
    /// initialization fail.
    /// </summary>
    private static Regex _rgxStatusWithDriverReport = new Regex(PATTERN_STATUS_WITH_DRIVER_REPORT.Replace("DRIVER_NAME_LITERAL", "driver"), RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static Regex _rgxSystemStatus = new Regex(PATTERN_SYSTEM_STATUS, RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static Regex _rgxSystemStatusAll = new Regex(PATTERN_SYSTEM_STATUS_ALL, RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Same as _rgxGenericReport without the latitude and longitude, so a message with no
    /// coordinates can still give its landmark, speed and timestamp.
    /// </summary>
    private static Regex _rgxNoCoordReport = new Regex(@"^(?<Name>[^:]*?): (?<Header>[^,]*?(?:, [^,]*?){0,2}?), ?(?:(?<Dist>\d{1,4}\.\d{2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?), )?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\d+(\.\d{1,2})?) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\d{1,2}\.\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\d:[0-5]?\d(:?([0-5]?\d)) \w{3} [1-3]?\d)", RegexOptions.Compiled);

    /// <summary>
    /// Matches messages such as "Name: Header, Unit L will be used, " followed by the timestamp.
    /// Unit captures everything between "Unit " and " will be used".
    /// </summary>
    private static Regex _rgxAnalogUnitReport = new Regex(@"^(?<Name>[^:]*?): (?<Header>[^,]*?), (:?Unit?) (?<Unit>.+) (:?will be used, ?)(?<TStmp>[0-2]?\d:[0-5]?\d(:?([0-5]?\d)) \w{3} [1-3]?\d)", RegexOptions.Compiled);
    
    /// <summary>
    /// MaxRange is the number just before the comma that precedes the timestamp. Earlier text is
    /// skipped by the greedy ".*".
    /// </summary>
    private static Regex _rgxAnalogMaxRangeReport = new Regex(@"^(?<Name>[^:]*?): (?<Header>[^,]*?), (:?MaxRange,?) .* (?<MaxRange>\d+.\d+?), (?<TStmp>[0-2]?\d:[0-5]?\d(:?([0-5]?\d)) \w{3} [1-3]?\d)", RegexOptions.Compiled);
    
    private static Regex _rgxAnalogMinRangeReport = new Regex(@"^(?<Name>[^:]*?): (?<Header>[^,]*?), (:?MinRange,?) .* (?<MinRange>\d+.\d+?), (?<TStmp>[0-2]?\d:[0-5]?\d(:?([0-5]?\d)) \w{3} [1-3]?\d)", RegexOptions.Compiled);
    
    /// <summary>
    /// The voltage number must be followed by a space and more text, such as a unit, before the
    /// comma that precedes the timestamp.
    /// </summary>
    private static Regex _rgxAnalogMaxVoltageReport = new Regex(@"^(?<Name>[^:]*?): (?<Header>[^,]*?), (:?MaxVoltage,?) .* (?<MaxVoltage>\d+.\d+?) .*, (?<TStmp>[0-2]?\d:[0-5]?\d(:?([0-5]?\d)) \w{3} [1-3]?\d)", RegexOptions.Compiled);
    
    private static Regex _rgxAnalogMinVoltageReport = new Regex(@"^(?<Name>[^:]*?): (?<Header>[^,]*?), (:?MinVoltage,?) .* (?<MinVoltage>\d+.\d+?) .*, (?<TStmp>[0-2]?\d:[0-5]?\d(:?([0-5]?\d)) \w{3} [1-3]?\d)", RegexOptions.Compiled);

    /// <summary>
    /// This pattern is not anchored, so it finds the first timestamp anywhere in a message. The
    /// seconds' colon is optional, so both "14:05:33" and "14:05" are accepted, each followed by a
    /// three-letter word and a one- or two-digit day.
    /// </summary>
    private static Regex _rgxTimestamp = new Regex(@"(?<TStmp>[0-2]?\d:[0-5]?\d(:?([0-5]?\d)) \w{3} [1-3]?\d)", RegexOptions.Compiled);

    /// <summary>
    /// This pattern is anchored at both ends, and its fields are joined by "+" in a fixed order.
    /// The date is a four-digit year, then month and day of one or two digits. Unlike the other
    /// patterns, LT and LN may be whole numbers, and AT, SP and CO accept whole or decimal numbers.
    /// </summary>
    private static Regex _rgxLtfrbReport = new Regex(@"^ID#(?<ID>.+)\+TM#(?<TM>[0-2]?\d:[0-5]?\d(:?([0-5]?\d)))\+DT#(?<DT>\d{4}-\d{1,2}-\d{1,2})\+LT#(?<LT>-?[1-9]?\d(?:\.\d{1,6})?)\+LN#(?<LN>-?[1-8]?\d{1,2}(?:\.\d{1,6})?)\+AT#(?<AT>\d+(\.\d*)?)\+SP#(?<SP>\d+(\.\d*)?)\+CO#(?<CO>\d+(\.\d*)?)$", RegexOptions.Compiled);

    /// <summary>
    /// Reads "Name: driver name (id)". The name may be empty, as in "Name: (id)".
    /// </summary>
    private static Regex _rgxDriver = new Regex(@"^(?<Name>[^:]*?): (?<DriverName>[^,]*?)?\((?<DriverID>[^,]*?)\)", RegexOptions.Compiled);
    /// <summary>
    /// This pattern is case-sensitive and unanchored, so "MPH" does not match while "mph" anywhere
    /// in the text does.
    /// </summary>
    private static Regex _rgxMiles = new Regex(@"miles|mph", RegexOptions.Compiled);
    /// <summary>
    /// Matches only the whole lowercase message "ping", optionally followed by whitespace and
    /// "eof". "PING" does not match.
    /// </summary>
    private static Regex _rgxPing = new Regex(@"^ping(\s+eof)?$", RegexOptions.Compiled);
    /// <summary>
    /// Matches a trailing " EOF" in any case, which lets it be found at the end of a message.
    /// </summary>
    private static Regex _rgxEof = new Regex(@"\s+EOF$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// The \b after "GPS: " requires a word character next, so at least one digit must precede "%".
    /// As a result, "GPS: %" does not match. _rgxStatusGsm and _rgxStatusBattery work the same way.
    /// </summary>
    private static Regex _rgxStatusGps = new Regex(@"\bGPS:\s\b(?<GPS>\d*)(?<Unit>%)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static Regex _rgxStatusGsm = new Regex(@"\bGSM:\s\b(?<GSM>\d*)(?<Unit>%)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static Regex _rgxStatusBattery = new Regex(@"\bbattery:\s\b(?<Battery>\d*)(?<Unit>%)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Needs a trailing comma. For "Driver: Ann Lee (42)," DriverValue is "Ann Lee (42)",
    /// DriverName is "Ann Lee" and DriverID is "42". Both parts are optional, so "Driver: ," also
    /// matches with empty values.
    /// </summary>
    private static Regex _rgxStatusDriver = new Regex(@"\bDriver:\s(?<DriverValue>(?<DriverName>[^()]*?)?(\s?\((?<DriverID>.*?)\))?),", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches "Analog: 3.25 V," and also "&gt;3.25" or "&lt;3.25". The comparison sign is not
    /// captured.
    /// </summary>
    private static Regex _rgxAnalogVoltageOnly = new Regex(@"(?<Analog>Analog:\s[><]{0,1}(?<AnalogDataV>\d*\.?\d+)\s(?<AnalogDataVUnit>V)),", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// The unit letter V is optional, and the percentage text may be any text without a comma, for
    /// example "Analog: 3.25 V (40%),".
    /// </summary>
    private static Regex _rgxAnalogVoltagePercentage = new Regex(@"(?<Analog>Analog:\s[><]{0,1}(?<AnalogDataV>\d*\.?\d+)\s(?<AnalogDataVUnit>V?)\s\([><]{0,1}(?<AnalogPercentage>[^,]+)%\)),", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// The unit is any text, so a voltage reading such as "Analog: 3.25 V (40%)," also matches
    /// here, with AnalogFuelUnit equal to "V".
    /// </summary>
    private static Regex _rgxAnalogFuelPercentage = new Regex(@"(?<Analog>Analog:\s[><]{0,1}(?<AnalogFuel>\d*\.?\d+)\s(?<AnalogFuelUnit>.+?)\s\([><]{0,1}(?<AnalogPercentage>[^,]+)%\)),", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static Regex _rgxAnalgFuelTheft = new Regex(PATTERN_FUEL_THEFT, RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static Regex _rgxAnalgFuelTheftError = new Regex(PATTERN_FUEL_THEFT_ERROR, RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// This pattern is case-insensitive and unanchored, and captures the text inside the
    /// parentheses, as in "sensor (Door) on detected,". The off pattern below differs only in the
    /// word "off".
    /// </summary>
    private static Regex _rgxSensorOnHeader = new Regex(@"sensor \((?<SensorName>.*?)\) on detected,", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static Regex _rgxSensorOffHeader = new Regex(@"sensor \((?<SensorName>.*?)\) off detected,", RegexOptions.Compiled | RegexOptions.IgnoreCase);
}
