using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;
using NLog;

namespace QuariVan {
    public partial class TramigoLegacyProcessor : TramigoProcessor {

        // event messages used by ignition on/off via digital inputs
        public enum TRANSPORT_PRO_72_EVENTS {
            /// <summary>
            /// Values start at 1, so the default value 0 is not a named event.
            /// </summary>
            EVENT_DIGINPUT_DISTANCE   = 1,
            EVENT_DIGINPUT_TIME       = 2,
            EVENT_DIGINPUT_OFF        = 3,
            EVENT_DIGINPUT_ON         = 4,
            EVENT_ACCELERATION_HARSH  = 5,
            EVENT_BRAKING_HARSH       = 6,
            EVENT_CORNERING_HARSH     = 7,
            EVENT_MOVEMENT_NONE       = 8
        };

        // exception thrown when the device sends over a protocol request
        // which reflects an old position
        public class OldPositionException : Exception {
        }

        // for StatusCheck -> TimeDiffCheck
        // set to 30 minutes
        public static int AllowedTimeDifferenceInSeconds { get; set; } = 30 * 60;

        //-----------------------------------------------------------------------------------------
        //   BLOCK: Headers
        //-----------------------------------------------------------------------------------------

        //Formats
        public const int PROTOCOL_OFFSET = 0;
        /// <summary>
        /// Each offset equals the previous offset plus its size. For example, PAYLOAD_CRC_OFFSET 10
        /// plus 2 gives SENDER_ID_OFFSET 12. Multi-byte fields are 2 or 4 bytes wide.
        /// </summary>
        public const int PROTOCOL_SIZE = 1;
        public const int VERSION_ID_OFFSET = 1;
        public const int VERSION_ID_SIZE = 1;
        public const int SEQUENCE_NO_OFFSET = 2;
        public const int SEQUENCE_NO_SIZE = 2;
        public const int MSG_ID_OFFSET = 4;
        public const int MSG_ID_SIZE = 2;
        public const int PACKET_LEN_OFFSET = 6;
        public const int PACKET_LEN_SIZE = 2;
        public const int STATUS_BITS_OFFSET = 8;
        public const int STATUS_BITS_SIZE = 2;
        public const int PAYLOAD_CRC_OFFSET = 10;
        public const int PAYLOAD_CRC_SIZE = 2;
        public const int SENDER_ID_OFFSET = 12;
        public const int SENDER_ID_SIZE = 4;
        /// <summary>
        /// SENDER_ID2 and MSG_TSTMP both start at byte 16 and are 4 bytes long, so a header holds
        /// one or the other in those bytes.
        /// </summary>
        public const int SENDER_ID2_OFFSET = 16;
        public const int SENDER_ID2_SIZE = 4;
        public const int MSG_TSTMP_OFFSET = 16;
        public const int MSG_TSTMP_SIZE = 4;
        /// <summary>
        /// HEADER_FULLIMEI_SIZE is HEADER_SIZE plus 4. The extra four bytes (16 to 23) hold both
        /// SENDER_ID2 and the bytes that follow it.
        /// </summary>
        public const int HEADER_SIZE = 20;
        public const int HEADER_FULLIMEI_SIZE = 24;

        /// <summary>
        /// Trip reports carry a start fix and an end fix in one message. Both halves define a group
        /// named Landmark; .NET merges same-named groups, so Groups["Landmark"].Value holds the end
        /// landmark and Captures holds both in order. Time fields look like "14:05:33 Jan 12".
        /// Latitude allows at most two integer digits, for example -14.599512. Longitude allows up
        /// to three, for example 121.034417.
        /// </summary>
        private const string PATTERN_TRIP_REPORT = "^(?<Name>[^:]*?): (?<Header>[^,]*?), (?:(?<DriverInfo>[^,]*?), )?[^,]*?(?<StartTime>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d))) (?:(?<StartDist>\\d{1,4}\\.\\d{1,4}) (?<StartDistUnit>[A-Za-z]*?) (?<StartBearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?(?<Landmark>(?<StartLD>[^,]*?), (?:(?<StartLD2>[^,]*?), )?(?:(?<StartLD3>[^,]*?), )?(?:(?<StartLD4>[A-Z]{2}), )?)(?<StartLat>-?[1-9]?\\d\\.\\d{1,6}),[^,]*?(?<StartLong>-?[1-8]?\\d{1,2}\\.\\d{1,6}),[^,]*?(?<EndTime>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d))) (?:(?<EndDist>\\d{1,4}\\.\\d{1,4}) (?<EndDistUnit>[A-Za-z]*?) (?<EndBrng>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?(?<Landmark>(?<EndLD>[^,]*?), (?:(?<EndLD2>[^,]*?), )?(?:(?<EndLD3>[^,]*?), )?(?:(?<EndLD4>[A-Z]{2}), )?)(?<EndLat>-?[1-9]?\\d\\.\\d{1,6}),[^,]*?(?<EndLong>-?[1-8]?\\d{1,2}\\.\\d{1,6}),[^,]*?(?<TripTime>\\d{1,2}:[0-5]?\\d),[^,]*?(?<TripDist>\\d{1,4}\\.\\d{1,3}) (?<TripDistUnit>[^,]*?),[^,]*?(?<MaxSpd>\\d{1,3}) (?<MaxSpdUnit>[^,]*?),[^,]*?(?<AvgSpd>\\d{1,3}) (?<AvgSpdUnit>[^,]*?),[^,]*?(?<IdleTime>\\d{1,5}:[0-5]?\\d),[^,]*?(?<TStmp>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d)) \\w{3} [1-3]?\\d)";
        /// <summary>
        /// This is the same layout as PATTERN_TRIP_REPORT, except each fix is read out of an http
        /// link. The latitude/longitude separator may be a plain comma or its URL-encoded form %2C.
        /// For example, "...q=14.5995%2C120.9842 ," yields 14.5995 and 120.9842.
        /// </summary>
        private const string PATTERN_TRIP_REPORT_GOOGLE_MAPS = "^(?<Name>[^:]*?): (?<Header>[^,]*?), (?:(?<DriverInfo>[^,]*?), )?[^,]*?(?<StartTime>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d))) (?:(?<StartDist>\\d{1,4}\\.\\d{1,4}) (?<StartDistUnit>[A-Za-z]*?) (?<StartBearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?(?<Landmark>(?<StartLD>[^,]*?), (?:(?<StartLD2>[^,]*?), )?(?:(?<StartLD3>[^,]*?), )?(?:(?<StartLD4>[A-Z]{2}), )?)http:.*?(?<StartLat>-?[1-9]?\\d\\.\\d{1,6})(%2C|,)(?<StartLong>-?[1-8]?\\d{1,2}\\.\\d{1,6})\\s*,[^,]*?(?<EndTime>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d))) (?:(?<EndDist>\\d{1,4}\\.\\d{1,4}) (?<EndDistUnit>[A-Za-z]*?) (?<EndBrng>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?(?<Landmark>(?<EndLD>[^,]*?), (?:(?<EndLD2>[^,]*?), )?(?:(?<EndLD3>[^,]*?), )?(?:(?<EndLD4>[A-Z]{2}), )?)http:.*?(?<EndLat>-?[1-9]?\\d\\.\\d{1,6})(%2C|,)*?(?<EndLong>-?[1-8]?\\d{1,2}\\.\\d{1,6})\\s*,[^,]*?(?<TripTime>\\d{1,2}:[0-5]?\\d),[^,]*?(?<TripDist>\\d{1,4}\\.\\d{1,3}) (?<TripDistUnit>[^,]*?),[^,]*?(?<MaxSpd>\\d{1,3}) (?<MaxSpdUnit>[^,]*?),[^,]*?(?<AvgSpd>\\d{1,3}) (?<AvgSpdUnit>[^,]*?),[^,]*?(?<IdleTime>\\d{1,5}:[0-5]?\\d),[^,]*?(?<TStmp>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d)) \\w{3} [1-3]?\\d)";
        /// <summary>
        /// This is the generic layout with two optional comma-terminated fields, Analog and IgnOn,
        /// between the header and the distance/landmark block. Dist needs exactly two decimals, as
        /// in "1.25 km NE". After the coordinates, either a direction plus speed ("NE 42.5 km/h, ")
        /// or a free OldPos text fills the slot.
        /// </summary>
        private const string PATTERN_GENERIC_REPORT_WITH_ANALOG = "^(?<Name>[^:]*?): (?<Header>[^,]*?(?:, [^,]*?){0,2}?), (?:(?<Analog>[^,]*?), )?(?:(?<IgnOn>[^,]*?), )?(?:(?<Dist>\\d{1,4}\\.\\d{2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?), )?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\\d\\.\\d{1,6}),[^,]*?(?<Long>-?[1-8]?\\d{1,2}\\.\\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\\d+(\\.\\d{1,2})?) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\\d{1,2}\\.\\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d)) \\w{3} [1-3]?\\d)";
        /// <summary>
        /// Unlike the analog variant, the commas inside Header and after it may have no following
        /// space. The header can span up to three comma-separated parts, matched lazily so the
        /// shortest header that still lets the rest match is taken.
        /// </summary>
        private const string PATTERN_GENERIC_REPORT = "^(?<Name>[^:]*?): (?<Header>[^,]*?(?:, ?[^,]*?){0,2}?), ?(?:(?<Dist>\\d{1,4}\\.\\d{2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?), )?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\\d\\.\\d{1,6}),[^,]*?(?<Long>-?[1-8]?\\d{1,2}\\.\\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\\d+(\\.\\d{1,2})?) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\\d{1,2}\\.\\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d)) \\w{3} [1-3]?\\d)";
        /// <summary>
        /// The two optional DisableInfo fields sit between the header and the location block. This
        /// pattern serves both the disable-on and the disable-off mappings below.
        /// </summary>
        private const string PATTERN_DISABLE_ON_REPORT = "^(?<Name>[^:]*?): (?<Header>[^,]*?(?:, ?[^,]*?){0,2}?),((?<DisableInfo>[^,]*), (?<DisableInfo2>[^,]*),)? ?(?:(?<Dist>\\d{1,4}\\.\\d{2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?), )?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\\d\\.\\d{1,6}),[^,]*?(?<Long>-?[1-8]?\\d{1,2}\\.\\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\\d+(\\.\\d{1,2})?) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\\d{1,2}\\.\\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d)) \\w{3} [1-3]?\\d)";
        /// <summary>
        /// Distance is looser here than in the generic pattern: "\d{0,4}\.\d{0,2}" accepts "12.5",
        /// ".5" or even a lone ".". The whole distance block, including AdditionalInfo, is
        /// optional, so a report may go straight from header to landmark. Spd is an integer of one
        /// to three digits, not a decimal.
        /// </summary>
        private const string PATTERN_BASE_MAIN_REPORT = "^(?<Name>[^:]*?): (?<Header>[^,]*?), ?(?:(?:(?<AdditionalInfo>[^,]*?), )?(?:(?<Dist>\\d{0,4}\\.\\d{0,2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?)?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?),)?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\\d\\.\\d{1,6}),[^,]*?(?<Long>-?[1-8]?\\d{1,2}\\.\\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\\d{1,3}) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\\d{1,2}\\.\\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d)) \\w{3} [1-3]?\\d)";
        /// <summary>
        /// This text is identical to PATTERN_BASE_MAIN_REPORT and is kept as its own constant for
        /// trip-started reports.
        /// </summary>
        private const string kTripStartReport = "^(?<Name>[^:]*?): (?<Header>[^,]*?), ?(?:(?:(?<AdditionalInfo>[^,]*?), )?(?:(?<Dist>\\d{0,4}\\.\\d{0,2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?)?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?),)?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\\d\\.\\d{1,6}),[^,]*?(?<Long>-?[1-8]?\\d{1,2}\\.\\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\\d{1,3}) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\\d{1,2}\\.\\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d)) \\w{3} [1-3]?\\d)";
        /// <summary>
        /// This text is identical to PATTERN_BASE_MAIN_REPORT.
        /// </summary>
        private const string kMotionAlarmReport = "^(?<Name>[^:]*?): (?<Header>[^,]*?), ?(?:(?:(?<AdditionalInfo>[^,]*?), )?(?:(?<Dist>\\d{0,4}\\.\\d{0,2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?)?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?),)?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\\d\\.\\d{1,6}),[^,]*?(?<Long>-?[1-8]?\\d{1,2}\\.\\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\\d{1,3}) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\\d{1,2}\\.\\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d)) \\w{3} [1-3]?\\d)";
        /// <summary>
        /// This text is identical to PATTERN_BASE_MAIN_REPORT.
        /// </summary>
        private const string kSpeedLimitReport = "^(?<Name>[^:]*?): (?<Header>[^,]*?), ?(?:(?:(?<AdditionalInfo>[^,]*?), )?(?:(?<Dist>\\d{0,4}\\.\\d{0,2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?)?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?),)?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\\d\\.\\d{1,6}),[^,]*?(?<Long>-?[1-8]?\\d{1,2}\\.\\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\\d{1,3}) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\\d{1,2}\\.\\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d)) \\w{3} [1-3]?\\d)";
        /// <summary>
        /// This text is identical to PATTERN_BASE_MAIN_REPORT.
        /// </summary>
        private const string kLowPowerReport = "^(?<Name>[^:]*?): (?<Header>[^,]*?), ?(?:(?:(?<AdditionalInfo>[^,]*?), )?(?:(?<Dist>\\d{0,4}\\.\\d{0,2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?)?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?),)?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\\d\\.\\d{1,6}),[^,]*?(?<Long>-?[1-8]?\\d{1,2}\\.\\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\\d{1,3}) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\\d{1,2}\\.\\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d)) \\w{3} [1-3]?\\d)";
        /// <summary>
        /// IgnOnPeriod is the field after the header that holds the ignition-on duration.
        /// IgnOnPeriodValue takes the last time-like token in it, either "h:m" ("25:30") or
        /// "hh:h:m" ("01:25:30"). Any trailing text up to the comma stays in IgnOnPeriod only.
        /// </summary>
        private const string PATTERN_IGNITION_OFF = "^(?<Name>[^:]*?): (?<Header>[^,]*?), (?<IgnOnPeriod>.*?(?<IgnOnPeriodValue>(\\d\\d:)?\\d+:\\d+)[^,]*?), ?(?:(?:(?<AdditionalInfo>[^,]*?), )?(?:(?<Dist>\\d{0,4}\\.\\d{0,2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?)?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?),)?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\\d\\.\\d{1,6}),[^,]*?(?<Long>-?[1-8]?\\d{1,2}\\.\\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\\d{1,3}) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\\d{1,2}\\.\\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d)) \\w{3} [1-3]?\\d)";
        /// <summary>
        /// This is the base main layout with a mandatory second header field, Header2, before the
        /// optional distance block.
        /// </summary>
        private const string PATTERN_LOW_POWER_REPORT_2 = "^(?<Name>[^:]*?): (?<Header>[^,]*?), (?<Header2>[^,]*?), ?(?:(?:(?<AdditionalInfo>[^,]*?), )?(?:(?<Dist>\\d{0,4}\\.\\d{0,2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?)?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?),)?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\\d\\.\\d{1,6}),[^,]*?(?<Long>-?[1-8]?\\d{1,2}\\.\\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\\d{1,3}) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\\d{1,2}\\.\\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d)) \\w{3} [1-3]?\\d)";
        /// <summary>
        /// IdleAnalog is optional and looks like " Fuel: 12.5 l,". AnalogValue must contain a
        /// decimal point and is matched lazily with one to four fractional digits. After it,
        /// AdditionalInfo is mandatory and must be followed by ", ".
        /// </summary>
        private const string PATTERN_IDLE_START_REPORT = "^(?<Name>[^:]*?): (?<Header>[^,]*?),(?<IdleAnalog> [^:]+: (?<AnalogValue>\\d*\\.\\d{1,4}?)(?<AnalogUnit> [^,]+?)?,?)? (?<AdditionalInfo>[^,]*?), (?:(?:(?<Dist>\\d{0,4}\\.\\d{0,2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?)?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?),)?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\\d\\.\\d{1,6}),[^,]*?(?<Long>-?[1-8]?\\d{1,2}\\.\\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\\d{1,3}) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\\d{1,2}\\.\\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d)) \\w{3} [1-3]?\\d)";
        /// <summary>
        /// Duration is optional and must end in a "dd:dd:d" time such as "00:15:30". The last digit
        /// is optional, so "00:15:3" also matches.
        /// </summary>
        private const string PATTERN_IDLE_PERIODIC_REPORT = "^(?<Name>[^:]*?): (?<Header>[^,]*?),(?<Duration> .+? (?<DurationValue>\\d{2}:\\d{2}:\\d{2}?),?)? (?<AdditionalInfo>[^,]*?), (?:(?:(?<Dist>\\d{0,4}\\.\\d{0,2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?)?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?),)?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\\d\\.\\d{1,6}),[^,]*?(?<Long>-?[1-8]?\\d{1,2}\\.\\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\\d{1,3}) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\\d{1,2}\\.\\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d)) \\w{3} [1-3]?\\d)";
        /// <summary>
        /// An idle summary may carry both a Duration and an IdleAnalog field, in that order. Each
        /// is optional on its own.
        /// </summary>
        private const string PATTERN_IDLE_END_REPORT = "^(?<Name>[^:]*?): (?<Header>[^,]*?),(?<Duration> .+? (?<DurationValue>\\d{2}:\\d{2}:\\d{2}?),?)?(?<IdleAnalog> [^:]+: (?<AnalogValue>\\d*\\.\\d{1,4}?)(?<AnalogUnit> [^,]+?)?,?)? (?<AdditionalInfo>[^,]*?), (?:(?:(?<Dist>\\d{0,4}\\.\\d{0,2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?)?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?),)?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\\d\\.\\d{1,6}),[^,]*?(?<Long>-?[1-8]?\\d{1,2}\\.\\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\\d{1,3}) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\\d{1,2}\\.\\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d)) \\w{3} [1-3]?\\d)";
        /// <summary>
        /// Odometer looks like " Odo 12345.6 km,". SpeedAnalog allows a leading &lt; or &gt; on the
        /// value, as in " Fuel: &gt;10.5 l,".
        /// </summary>
        private const string PATTERN_SPEED_START_REPORT = "^(?<Name>[^:]*?): (?<Header>[^,]*?),(?<Odometer> [^,]*? (?<OdoValue>\\d+\\.\\d{0,4}?) (?<OdoUnit>[^,]*),?)?(?<SpeedAnalog> [^:]+: (?<AnalogValue>[<>]?\\d*\\.\\d+(?![^,]?)*?)(?<AnalogUnit>[^,]+?)?,?)? (?<AdditionalInfo>[^,]*?), (?:(?:(?<Dist>\\d{0,4}\\.\\d{0,2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?)?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?),)?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\\d\\.\\d{1,6}),[^,]*?(?<Long>-?[1-8]?\\d{1,2}\\.\\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\\d{1,3}) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\\d{1,2}\\.\\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d)) \\w{3} [1-3]?\\d)";
        /// <summary>
        /// The layout is the same as PATTERN_IDLE_PERIODIC_REPORT and only the header decides which
        /// mapping applies.
        /// </summary>
        private const string PATTERN_SPEED_PERIODIC_REPORT = "^(?<Name>[^:]*?): (?<Header>[^,]*?),(?<Duration> .+? (?<DurationValue>\\d{2}:\\d{2}:\\d{2}?),?)? (?<AdditionalInfo>[^,]*?), (?:(?:(?<Dist>\\d{0,4}\\.\\d{0,2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?)?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?),)?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\\d\\.\\d{1,6}),[^,]*?(?<Long>-?[1-8]?\\d{1,2}\\.\\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\\d{1,3}) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\\d{1,2}\\.\\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d)) \\w{3} [1-3]?\\d)";
        /// <summary>
        /// Optional fields, if present, must appear in the order Duration, Odometer, SpeedAnalog.
        /// </summary>
        private const string PATTERN_SPEED_END_REPORT = "^(?<Name>[^:]*?): (?<Header>[^,]*?),(?<Duration> .+? (?<DurationValue>\\d{2}:\\d{2}:\\d{2}?),?)?(?<Odometer> [^,]+? (?<OdoValue>\\d+\\.\\d{0,4}?) (?<OdoUnit>[^,]*),?)?(?<SpeedAnalog> [^:]+: (?<AnalogValue>[<>]?\\d*\\.\\d+(?![^,]?)*?)(?<AnalogUnit>[^,]+?)?,?)? (?<AdditionalInfo>[^,]*?), (?:(?:(?<Dist>\\d{0,4}\\.\\d{0,2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?)?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?),)?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\\d\\.\\d{1,6}),[^,]*?(?<Long>-?[1-8]?\\d{1,2}\\.\\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\\d{1,3}) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\\d{1,2}\\.\\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d)) \\w{3} [1-3]?\\d)";
        /// <summary>
        /// One or more AnalogData items repeat after the header, each like " 12.34 V (56%),". Only
        /// the last item's values remain in the Volt, Unit and Percentage groups. Earlier items are
        /// available through Captures.
        /// </summary>
        private const string PATTERN_ANALOG_LIST_REPORT = "^(?<Name>[^:]*?): (?<Header>[^,]*?),(?<AnalogData>(?<Volt> \\d+\\.\\d+\\s?) (?<Unit>\\w+?) (?<Percentage>\\(\\d+%\\)?){1},{1}?)+ (?<TStmp>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d)) \\w{3} [1-3]?\\d)";
        /// <summary>
        /// Zone reports add two mandatory fields, UserLocation and VehicleStat, between the header
        /// and the distance/landmark block.
        /// </summary>
        private const string PATTERN_ZONE_REPORT = "^(?<Name>[^:]*?): (?<Header>[^,]*?(?:, [^,]*?){0,2}?), (?<UserLocation>[^,]*?), (?<VehicleStat>[^,]*?), ?(?:(?<Dist>\\d{1,4}\\.\\d{2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?), )?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?<Lat>-?[1-9]?\\d\\.\\d{1,6}),[^,]*?(?<Long>-?[1-8]?\\d{1,2}\\.\\d{1,6}), (?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\\d+(\\.\\d{1,2})?) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\\d{1,2}\\.\\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d)) \\w{3} [1-3]?\\d)";
        /// <summary>
        /// The whole message is anchored at both ends. It must list firmware, LD or Landmarks, LF,
        /// GSM, IMEI and IMSI in this order, then a timestamp. IMEI and IMSI accept only digits and
        /// may be empty.
        /// </summary>
        private const string PATTERN_VERSION_REPORT = "^(?:(?<Name>.*):\\s)(?:\\w*\\s\\w*:\\s(?<Firmware>\\w*(?:\\.\\w*)+?),\\s)(?:(LD|Landmarks)\\:\\s(?<LocationDirectory>(?<LocationDirectoryName>.*?),\\s?Version=(?<LocationDirectoryVersion>\\d{1,2}\\.\\d{1,2})\\,\\s*?))\\s*?(?:LF:\\s(?<LanguageFile>(?<LanguageFileName>.*?),Version=(?<LanguageFileVersion>\\d+?\\.\\d+?),))\\s*?(?:GSM:\\s(?<GSM>[^,]*)),\\s*?(?:IMEI:\\s(?<IMEI>\\d*)),\\s*?(?:IMSI:\\s(?<IMSI>\\d*)),\\s(?<Timestamp>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d)) \\w{3} [1-3]?\\d).*(EOF)?$";
        /// <summary>
        /// The LF part of PATTERN_VERSION_REPORT alone, for a reply that lists only the language file
        /// before its timestamp.
        /// </summary>
        private const string PATTERN_LANGUAGE_FILE_ONLY = "^(?:(?<Name>.*):\\s)(?:LF:\\s(?<LanguageFile>(?<LanguageFileName>.*?),Version=(?<LanguageFileVersion>\\d+?\\.\\d+?),))\\s*?(?<Timestamp>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d)) \\w{3} [1-3]?\\d).*(EOF)?$";
        /// <summary>
        /// Like PATTERN_GENERIC_REPORT, but without Lat/Long. This is used for reports whose
        /// position is given only by landmark.
        /// </summary>
        private const string PATTERN_NO_COORD_REPORT = "^(?<Name>[^:]*?): (?<Header>[^,]*?(?:, [^,]*?){0,2}?), ?(?:(?<Dist>\\d{1,4}\\.\\d{2}) (?<DistUnit>[A-Za-z]*?) (?<Bearing>[A-Z]{1,2}) (?:[A-Za-z]*?)|[A-Za-z]*?) ?(?<Landmark>(?<LD1>[^,]*?), (?:(?<LD2>[^,]*?), )?(?:(?<LD3>[^,]*?), )?(?:(?<CCode>[A-Z]{2}), )?)(?:(?<Dir>[A-Z]{1,2})[^,]*?(?<Spd>\\d+(\\.\\d{1,2})?) (?<SpdUnit>[^,]*?), |(?<OldPos>[^,]*?), )?(?:(?<Accel>-?\\d{1,2}\\.\\d{3} G), )?[^,]*?(?<TStmp>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d)) \\w{3} [1-3]?\\d)";
        /// <summary>
        /// Example: "Name: Analog, Unit l will be used, 14:05:33 Jan 12" gives Unit "l".
        /// </summary>
        private const string PATTERN_ANALOG_UNIT = "^(?<Name>[^:]*?): (?<Header>[^,]*?), (:?Unit?) (?<Unit>.+) (:?will be used, ?)(?<TStmp>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d)) \\w{3} [1-3]?\\d)";
        /// <summary>
        /// The dot in MaxRange is an unescaped regex dot, so any character is accepted between the
        /// digit runs.
        /// </summary>
        private const string PATTERN_ANALOG_MAX_RANGE = "^(?<Name>[^:]*?): (?<Header>[^,]*?), (:?MaxRange,?) .* (?<MaxRange>\\d+.\\d+?), (?<TStmp>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d)) \\w{3} [1-3]?\\d)";
        private const string PATTERN_ANALOG_MIN_RANGE = "^(?<Name>[^:]*?): (?<Header>[^,]*?), (:?MinRange,?) .* (?<MinRange>\\d+.\\d+?), (?<TStmp>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d)) \\w{3} [1-3]?\\d)";
        /// <summary>
        /// A text field must follow MaxVoltage before the comma and timestamp.
        /// </summary>
        private const string PATTERN_ANALOG_MAX_VOLTAGE = "^(?<Name>[^:]*?): (?<Header>[^,]*?), (:?MaxVoltage,?) .* (?<MaxVoltage>\\d+.\\d+?) .*, (?<TStmp>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d)) \\w{3} [1-3]?\\d)";
        private const string PATTERN_ANALOG_MIN_VOLTAGE = "^(?<Name>[^:]*?): (?<Header>[^,]*?), (:?MinVoltage,?) .* (?<MinVoltage>\\d+.\\d+?) .*, (?<TStmp>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d)) \\w{3} [1-3]?\\d)";
        /// <summary>
        /// Example: "Name: Driver(42)" gives DriverName "Driver" and DriverID "42". DriverName may
        /// be empty, but the parenthesised ID is required.
        /// </summary>
        private const string PATTERN_DRIVER = "^(?<Name>[^:]*?): (?<DriverName>[^,]*?)?\\((?<DriverID>[^,]*?)\\)";
        /// <summary>
        /// This pattern is anchored on both ends and has no IgnoreCase, so the tags ID#, TM#, DT#,
        /// LT#, LN#, AT#, SP# and CO# must be upper case and joined by "+". Example:
        /// "ID#7+TM#14:05:33+DT#2020-1-5+LT#14.5+LN#121.03+AT#10+SP#0+CO#90".
        /// </summary>
        private const string PATTERN_LTFRB = "^ID#(?<ID>.+)\\+TM#(?<TM>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d)))\\+DT#(?<DT>\\d{4}-\\d{1,2}-\\d{1,2})\\+LT#(?<LT>-?[1-9]?\\d(?:\\.\\d{1,6})?)\\+LN#(?<LN>-?[1-8]?\\d{1,2}(?:\\.\\d{1,6})?)\\+AT#(?<AT>\\d+(\\.\\d*)?)\\+SP#(?<SP>\\d+(\\.\\d*)?)\\+CO#(?<CO>\\d+(\\.\\d*)?)$";
        /// <summary>
        /// This pattern is unanchored, so any unit text containing "miles" or "mph" matches.
        /// </summary>
        private const string PATTERN_MILES = "miles|mph";
        /// <summary>
        /// This pattern finds the trailing report time anywhere in the text. Example: "14:05:33 Jan
        /// 12" gives TStmp with a three-letter month and a day of 1 to 39.
        /// </summary>
        private const string PATTERN_TIMESTAMP = "(?<TStmp>[0-2]?\\d:[0-5]?\\d(:?([0-5]?\\d)) \\w{3} [1-3]?\\d)";
        /// <summary>
        /// Only a message that is exactly "ping", optionally followed by whitespace and "eof",
        /// matches.
        /// </summary>
        private const string PATTERN_PING = "^ping(\\s+eof)?$";
        /// <summary>
        /// This pattern matches only a trailing " EOF" preceded by at least one whitespace
        /// character. A bare "EOF" at the start of the text does not match.
        /// </summary>
        private const string PATTERN_EOF = "\\s+EOF$";
        /// <summary>
        /// Example: "GPS: 85%" gives GPS "85". The digits may be empty, as in "GPS: %".
        /// </summary>
        private const string PATTERN_STATUS_GPS = "\\bGPS:\\s\\b(?<GPS>\\d*)(?<Unit>%)";
        private const string PATTERN_STATUS_GSM = "\\bGSM:\\s\\b(?<GSM>\\d*)(?<Unit>%)";
        private const string PATTERN_STATUS_BATTERY = "\\bbattery:\\s\\b(?<Battery>\\d*)(?<Unit>%)";
        /// <summary>
        /// The status Driver field must end with a comma. The ID in parentheses is optional, so
        /// "Driver: Name," and "Driver: Name (42)," both match.
        /// </summary>
        private const string PATTERN_STATUS_DRIVER = "\\bDriver:\\s(?<DriverValue>(?<DriverName>[^()]*?)?(\\s?\\((?<DriverID>.*?)\\))?),";
        /// <summary>
        /// This matches only a voltage reading, with an optional &lt; or &gt; before the number, as
        /// in "Analog: 12.5 V,".
        /// </summary>
        private const string PATTERN_STATUS_ANALOG_VOLTAGE_ONLY = "(?<Analog>Analog:\\s[><]{0,1}(?<AnalogDataV>\\d*\\.?\\d+)\\s(?<AnalogDataVUnit>V)),";
        /// <summary>
        /// The voltage value is followed by a percentage in parentheses, as in "Analog: 12.5 V
        /// (80%),". The V unit may be absent.
        /// </summary>
        private const string PATTERN_STATUS_ANALOG_VOLTAGE_PERCENTAGE = "(?<Analog>Analog:\\s[><]{0,1}(?<AnalogDataV>\\d*\\.?\\d+)\\s(?<AnalogDataVUnit>V?)\\s\\([><]{0,1}(?<AnalogPercentage>[^,]+)%\\)),";
        /// <summary>
        /// The unit here is any text, as in "Analog: 40.5 litres (60%),". This pattern also matches
        /// every text that PATTERN_STATUS_ANALOG_VOLTAGE_PERCENTAGE matches.
        /// </summary>
        private const string PATTERN_STATUS_ANALOG_FUEL_PERCENTAGE = "(?<Analog>Analog:\\s[><]{0,1}(?<AnalogFuel>\\d*\\.?\\d+)\\s(?<AnalogFuelUnit>.+?)\\s\\([><]{0,1}(?<AnalogPercentage>[^,]+)%\\)),";
        private const string PARKED_HEADER = "parked|estacionado";
        private const string MOVING_HEADER = "moving|moviendose|en movimiento";
        private const string STOPPED_HEADER = "stopped|parado|detenido";
        /// <summary>
        /// The third alternative matches "status" as a whole word anywhere after the sender name,
        /// not only as a leading "status:".
        /// </summary>
        private const string STATUS_HEADER = "status:|estatus:|.*?\\bstatus\\b";
        private const string HARSH_ACCELERATION_HEADER = "harsh acceleration|hard acceleration|aceleración violento";
        private const string HARSH_BRAKING_HEADER = "harsh braking|hard braking|frenado violento";
        private const string HARSH_CORNERING_HEADER = "harsh cornering";
        private const string SPEEDING_HEADER = "speed limit detected|limite de velocidad";
        private const string TRIP_STARTED_HEADER = "trip started|viaje iniciado";
        private const string IGNITION_ON_HEADER = "ignition on|arranque encendido";
        private const string IGNITION_OFF_HEADER = "ignition off|arranque apagado";
        private const string MOTION_ALARM_HEADER = "motion alarm|alarma movimiento";
        private const string PANIC_BUTTON_HEADER = "alarm detected|panic button activated|alarma detectada|botón de pánico activado";
        private const string TRIP_REPORT_HEADER = "\\btrip report\\b|reporte de viaje";
        private const string ZONE_HEADER = "zone crossing|cruzando zona";
        private const string TILT_ALARM_HEADER = "position changed|tilt alarm|alarma de inclinación";
        /// <summary>
        /// The lazy ".*?on" accepts any later "on" substring, so a header such as "disable option
        /// off" matches both the on and the off pattern.
        /// </summary>
        private const string DISABLE_ON_HEADER = "disable.*?on|deshabilitar.*?encendido";
        private const string DISABLE_OFF_HEADER = "disable.*?off|deshabilitar.*?apagado";
        private const string ZONE_ENTERED_HEADER = "zone entered|entro a zona";
        private const string ZONE_EXITED_HEADER = "zone exited|salió de zona";
        private const string LOW_POWER_HEADER = "low power|energía baja";
        private const string SENSOR_ON_HEADER = "sensor on detected|sensor encendido detectada";
        private const string SENSOR_OFF_HEADER = "sensor off detected|sensor apagado detectada";
        /// <summary>
        /// The ".*" between "input" and "on" means this header also matches any input line that
        /// contains " on detected" later in the text.
        /// </summary>
        private const string INPUT_ON_HEADER = "input .* on detected|input .* encendido detectada";
        private const string INPUT_OFF_HEADER = "input .* off detected|input .* apagado detectada";
        private const string IDLE_ALARM_HEADER = "idle time|tiempo inactivo";
        private const string IDLE_START_HEADER = "vehicle idle start detected";
        private const string IDLE_PERIODIC_HEADER = "vehicle idle time detected|tiempo inactive detectado";
        private const string IDLE_END_HEADER = "vehicle idle summary|tiempo inactive resumen";
        private const string SPEED_PERIODIC_HEADER = "speed alarm|alerta de velocidad";
        private const string SPEED_END_HEADER = "speed summary|disparador de velocidad";
        private const string POWERCUT_HEADER = "powercut detected";
        /// <summary>
        /// The bare "analog" alternative matches every header containing that word, including the
        /// Analog(...) list reports and analog unit/range lines.
        /// </summary>
        private const string ANALOG_FUEL_THEFT_HEADER = "analog|fueltheft detected";
        private const string GPS_JAMMING_DETECTED = "gps jamming detected";
        private const string GPS_JAMMING_OVER = "gps jamming is over";
        /// <summary>
        /// SensorName captures the text inside the parentheses, as in "sensor (Door) on detected"
        /// giving "Door".
        /// </summary>
        private const string SENSOR_ON_NAMED_HEADER = "sensor \\((?<SensorName>.*?)\\) on detected";
        private const string SENSOR_OFF_NAMED_HEADER = "sensor \\((?<SensorName>.*?)\\) off detected";
        private const string ANALOG_REPORT_HEADER = "analog";
        /// <summary>
        /// The "unit" alternative has no word boundary, so any header containing those letters also
        /// matches this one.
        /// </summary>
        private const string ANALOG_UNIT_REPORT_HEADER = "unit|unidad";
        private const string ANALOG_MIN_VOLTAGE_REPORT_HEADER = "minvoltage|minvoltaje";
        private const string ANALOG_MAX_VOLTAGE_REPORT_HEADER = "maxvoltage|maxvoltaje";
        private const string ANALOG_MIN_RANGE_REPORT_HEADER = "minrange|minrango";
        private const string ANALOG_MAX_RANGE_REPORT_HEADER = "maxrange|maxrango";
        private const string DRIVER_LITERALS = "driver";
        private const string OLD_POSITION_LITERALS = "old position|posición anterior";

        /// <summary>
        /// This value is expected in the single byte at PROTOCOL_OFFSET.
        /// </summary>
        public enum TramigoMessageProtocolID {
            TRAMIGOPID_PROTOCOL      = 8,
        };

        /// <summary>
        /// These values fill the byte at VERSION_ID_OFFSET. 64 and 65 are 0x40 and 0x41.
        /// </summary>
        public enum TramigoMessageVersionID {
            TRAMIGO_VID_RESERVED        = 0,
            TRAMIGO_VID_1               = 64,
            TRAMIGO_VID_2               = 65,
        };

        /// <summary>
        /// These values fill the two bytes at MSG_ID_OFFSET.
        /// </summary>
        public enum TramigoMessageID {
            TRAMIGOMID_STATUS           = 0x32,
            TRAMIGOMID_ECHO             = 0xA1,
            TRAMIGOMID_REGISTER         = 0xAB,
        };

        /// <summary>
        /// IgnoreCase lets English and Spanish headers match in any case. Singleline lets "." and
        /// ".*" span line breaks inside a message. The instances are static and shared by all
        /// processors.
        /// </summary>
        protected static Regex tripreport_pattern = new Regex(PATTERN_TRIP_REPORT, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex tripreport_gmaps_pattern = new Regex(PATTERN_TRIP_REPORT_GOOGLE_MAPS, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex generic_analog_pattern = new Regex(PATTERN_GENERIC_REPORT_WITH_ANALOG, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex generic_pattern = new Regex(PATTERN_GENERIC_REPORT, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex disabled_on_pattern = new Regex(PATTERN_DISABLE_ON_REPORT, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex main_pattern = new Regex(PATTERN_BASE_MAIN_REPORT, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex tripstart_pattern = new Regex(kTripStartReport, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex motionalarm_pattern = new Regex(kMotionAlarmReport, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex speedlimit_pattern = new Regex(kSpeedLimitReport, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex lowpower_pattern = new Regex(kLowPowerReport, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex ignitionoff_pattern = new Regex(PATTERN_IGNITION_OFF, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex lowpower_pattern2 = new Regex(PATTERN_LOW_POWER_REPORT_2, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// This regex is built from PATTERN_GENERIC_REPORT text.
        /// </summary>
        protected static Regex tilt_pattern = new Regex(PATTERN_GENERIC_REPORT, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex idlestart_pattern = new Regex(PATTERN_IDLE_START_REPORT, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex idleend_pattern = new Regex(PATTERN_IDLE_END_REPORT, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex idleperiod_pattern = new Regex(PATTERN_IDLE_PERIODIC_REPORT, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex speedstart_pattern = new Regex(PATTERN_SPEED_START_REPORT, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex speedend_pattern = new Regex(PATTERN_SPEED_END_REPORT, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex speedperiod_pattern = new Regex(PATTERN_SPEED_PERIODIC_REPORT, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex analoglist_pattern = new Regex(PATTERN_ANALOG_LIST_REPORT, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex zone_pattern = new Regex(PATTERN_ZONE_REPORT, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex version_pattern = new Regex(PATTERN_VERSION_REPORT, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex version_lf_pattern_only = new Regex(PATTERN_LANGUAGE_FILE_ONLY, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex no_coord_pattern = new Regex(PATTERN_NO_COORD_REPORT, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex analog_unit = new Regex(PATTERN_ANALOG_UNIT, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex analog_max_range = new Regex(PATTERN_ANALOG_MAX_RANGE, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex analog_min_range = new Regex(PATTERN_ANALOG_MIN_RANGE, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex analog_max_voltage = new Regex(PATTERN_ANALOG_MAX_VOLTAGE, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex analog_min_voltage = new Regex(PATTERN_ANALOG_MIN_VOLTAGE, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex driverRegex = new Regex(PATTERN_DRIVER, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex miles_pattern = new Regex(PATTERN_MILES, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex timestamp_pattern = new Regex(PATTERN_TIMESTAMP, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex ping_pattern = new Regex(PATTERN_PING, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// No IgnoreCase is set, so the field tags in PATTERN_LTFRB must match their case exactly.
        /// </summary>
        protected static Regex lfPattern = new Regex(PATTERN_LTFRB, RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex eof_pattern = new Regex(PATTERN_EOF, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

        protected static Regex gps_pattern = new Regex(PATTERN_STATUS_GPS, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex gsm_pattern = new Regex(PATTERN_STATUS_GSM, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex battery_pattern = new Regex(PATTERN_STATUS_BATTERY, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex driver_pattern = new Regex(PATTERN_STATUS_DRIVER, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex analog_v_only_pattern = new Regex(PATTERN_STATUS_ANALOG_VOLTAGE_ONLY, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex analog_v_per_pattern = new Regex(PATTERN_STATUS_ANALOG_VOLTAGE_PERCENTAGE, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        protected static Regex analog_f_per_pattern = new Regex(PATTERN_STATUS_ANALOG_FUEL_PERCENTAGE, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// This regex uses the same pattern as eof_pattern and is kept as a separate instance for
        /// removing the trailing " EOF" from the text.
        /// </summary>
        protected static Regex eof_replace = new Regex(PATTERN_EOF, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Contains all the legacy headers that we need to convert to
        /// the Tramigo header scheme.
        /// </summary>
        /// <remarks>
        /// These don't work with ProtocolDatagrams yet since the legacy
        /// header's content makes it difficult to parse in a protocol-agnostic
        /// fashion.
        /// </remarks>
        protected static List<Regex> legacyHeaders = new List<Regex>() {
            new Regex($"(?i).*({TRIP_REPORT_HEADER}).*"),
            new Regex($"(?i).*({ZONE_HEADER}).*"),
            new Regex($"(?i).*({ZONE_ENTERED_HEADER}|{ZONE_EXITED_HEADER})"),
            new Regex($"(?i).*({IDLE_ALARM_HEADER}).*"),
            new Regex($"(?i).*({SPEED_PERIODIC_HEADER}).*"),
            new Regex($"(?i).*({SENSOR_ON_HEADER}).*"),
            new Regex($"(?i).*({SENSOR_OFF_HEADER}).*"),
            new Regex($"(?i).*({INPUT_ON_HEADER}).*"),
            new Regex($"(?i).*({INPUT_OFF_HEADER}).*"),
            new Regex($"(?i).*({LOW_POWER_HEADER}).*"),
            new Regex($"(?i).*({MOVING_HEADER}).*"),
            new Regex($"(?i).*({STOPPED_HEADER}).*"),
            new Regex($"(?i).*({PARKED_HEADER}).*"),
            new Regex($"(?i).*({STATUS_HEADER}).*"),
            new Regex($"(?i).*({MOTION_ALARM_HEADER}).*"),
            new Regex($"(?i).*({HARSH_ACCELERATION_HEADER}).*"),
            new Regex($"(?i).*({HARSH_BRAKING_HEADER}).*"),
            new Regex($"(?i).*({HARSH_CORNERING_HEADER}).*"),
            new Regex($"(?i).*({SPEEDING_HEADER}).*"),
            new Regex($"(?i).*({TRIP_STARTED_HEADER}).*"),
            new Regex($"(?i).*({IGNITION_ON_HEADER}).*"),
            new Regex($"(?i).*({IGNITION_OFF_HEADER}).*"),
            new Regex($"(?i).*({TILT_ALARM_HEADER}).*"),
            new Regex($"(?i).*({DISABLE_ON_HEADER}).*"),
            new Regex($"(?i).*({DISABLE_OFF_HEADER}).*"),
            new Regex($"(?i).*({IDLE_START_HEADER}).*"),
            new Regex($"(?i).*({IDLE_PERIODIC_HEADER}).*"),
            new Regex($"(?i).*({IDLE_END_HEADER}).*"),
            new Regex($"(?i).*({SPEED_END_HEADER}).*"),
            new Regex($"(?i).*({ANALOG_REPORT_HEADER}\\()(Voltage|Fueltheft|Temperature|Usage).*"),
            new Regex($"(?i).*(odometer|version|cell id|cell ident|statcnt|\\bping\\b|timezone|\\bstatus\\b|gprs:|\\beof\\b|language file|trackers configured).*"),
            new Regex($"(?i).*({ANALOG_MIN_RANGE_REPORT_HEADER}).*"),
            new Regex($"(?i).*({ANALOG_MAX_RANGE_REPORT_HEADER}).*"),
            new Regex($"(?i).*({ANALOG_MIN_VOLTAGE_REPORT_HEADER}).*"),
            new Regex($"(?i).*({ANALOG_MAX_VOLTAGE_REPORT_HEADER}).*"),
            new Regex($"(?i).*({ANALOG_UNIT_REPORT_HEADER}).*"),
            new Regex($"(?i).*({POWERCUT_HEADER}).*"),
            new Regex($"(?i).*({ANALOG_FUEL_THEFT_HEADER}).*"),
            new Regex($"(?i).*({GPS_JAMMING_DETECTED}).*"),
            new Regex($"(?i).*({GPS_JAMMING_OVER}).*"),
            new Regex($"(?i).*({SENSOR_ON_NAMED_HEADER}).*"),
            new Regex($"(?i).*({SENSOR_OFF_NAMED_HEADER}).*"),
        };

#if HEADER_MAPPER
        // Left out of the build: HeaderMap, TRANSPORT_PRO_72_EVENTS and the Process* converters it names exist
        // nowhere in this code, and nothing reads this table.
        /// <summary>
        /// Contains all the covered report patterns that we need to convert to
        /// the Tramigo report scheme
        /// </summary>
        protected static List<HeaderMap> headerMapper = new List<HeaderMap>() {
             new HeaderMap(
                header_pattern: new Regex($"(?i).*({TRIP_REPORT_HEADER}).*"),
                report_pattern: tripreport_pattern,
                report_pattern_gmaps: tripreport_gmaps_pattern,
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_DIGINPUT_OFF,
                convertFunction: TramigoLegacyProcessor.ProcessTripReport,
                convertGMapsFunction: TramigoLegacyProcessor.ProcessTripReportGMaps,
                analog_pattern: generic_analog_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({ZONE_HEADER}).*"),
                report_pattern: zone_pattern,
                convertFunction: TramigoLegacyProcessor.ProcessZoneReport
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({ZONE_ENTERED_HEADER}|{ZONE_EXITED_HEADER})"),
                report_pattern: zone_pattern,
                convertFunction: TramigoLegacyProcessor.ProcessZoneReport
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({IDLE_ALARM_HEADER}).*"),
                report_pattern: new Regex(PATTERN_GENERIC_REPORT_WITH_ANALOG),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessIdleReport,
                analog_pattern: new Regex(PATTERN_GENERIC_REPORT_WITH_ANALOG)
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({SPEED_PERIODIC_HEADER}).*"),
                report_pattern: new Regex(PATTERN_GENERIC_REPORT),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessSpeedReport
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({SENSOR_ON_HEADER}).*"),
                report_pattern: new Regex(PATTERN_BASE_MAIN_REPORT),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessDiginputEvent,
                analog_pattern: main_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({SENSOR_OFF_HEADER}).*"),
                report_pattern: new Regex(PATTERN_BASE_MAIN_REPORT),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessDiginputEvent,
                analog_pattern: main_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({INPUT_ON_HEADER}).*"),
                report_pattern: new Regex(PATTERN_BASE_MAIN_REPORT),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessDiginputEvent,
                analog_pattern: main_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({INPUT_OFF_HEADER}).*"),
                report_pattern: new Regex(PATTERN_BASE_MAIN_REPORT),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessDiginputEvent,
                analog_pattern: main_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({LOW_POWER_HEADER}).*"),
                report_pattern: new Regex(PATTERN_BASE_MAIN_REPORT),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessLowPowerReport,
                analog_pattern: main_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({MOVING_HEADER}).*"),
                report_pattern: new Regex(PATTERN_BASE_MAIN_REPORT),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessBaseMainReport,
                analog_pattern: main_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({STOPPED_HEADER}).*"),
                report_pattern: new Regex(PATTERN_BASE_MAIN_REPORT),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessBaseMainReport,
                analog_pattern: main_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({PARKED_HEADER}).*"),
                report_pattern: new Regex(PATTERN_BASE_MAIN_REPORT),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessBaseMainReport,
                analog_pattern: main_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({STATUS_HEADER}).*"),
                report_pattern: new Regex(PATTERN_BASE_MAIN_REPORT),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessBaseMainReport,
                analog_pattern: main_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({MOTION_ALARM_HEADER}).*"),
                report_pattern: new Regex(PATTERN_BASE_MAIN_REPORT),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessMotionAlarm,
                analog_pattern: main_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({HARSH_ACCELERATION_HEADER}).*"),
                report_pattern: new Regex(PATTERN_BASE_MAIN_REPORT),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessBaseMainReport,
                analog_pattern: main_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({HARSH_BRAKING_HEADER}).*"),
                report_pattern: new Regex(PATTERN_BASE_MAIN_REPORT),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessBaseMainReport,
                analog_pattern: main_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({HARSH_CORNERING_HEADER}).*"),
                report_pattern: new Regex(PATTERN_BASE_MAIN_REPORT),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessBaseMainReport,
                analog_pattern: main_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({SPEEDING_HEADER}).*"),
                report_pattern: new Regex(PATTERN_BASE_MAIN_REPORT),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessSpeedLimitReport,
                analog_pattern: main_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({TRIP_STARTED_HEADER}).*"),
                report_pattern: new Regex(PATTERN_BASE_MAIN_REPORT),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessBaseMainReport,
                analog_pattern: tripstart_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({IGNITION_ON_HEADER}).*"),
                report_pattern: new Regex(PATTERN_BASE_MAIN_REPORT),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessDiginputEvent,
                analog_pattern: main_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({IGNITION_OFF_HEADER}).*"),
                report_pattern: new Regex(PATTERN_IGNITION_OFF),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_DIGINPUT_OFF,
                convertFunction: TramigoLegacyProcessor.ProcessIgnitionOffReport,
                analog_pattern: ignitionoff_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({TILT_ALARM_HEADER}).*"),
                report_pattern: new Regex(PATTERN_GENERIC_REPORT_WITH_ANALOG), // Example: Position changed: 17.085202 km E from Metro Manila, Philipppines, PH PH
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessTiltReport,
                analog_pattern: main_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({DISABLE_ON_HEADER}).*"),
                report_pattern: new Regex(PATTERN_DISABLE_ON_REPORT),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessDiginputEvent,
                analog_pattern: disabled_on_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({DISABLE_OFF_HEADER}).*"),
                report_pattern: new Regex(PATTERN_DISABLE_ON_REPORT),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessDiginputEvent,
                analog_pattern: disabled_on_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({IDLE_START_HEADER}).*"),
                report_pattern: new Regex(PATTERN_IDLE_START_REPORT),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessIdleReport,
                analog_pattern: idlestart_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({IDLE_PERIODIC_HEADER}).*"),
                report_pattern: new Regex(PATTERN_IDLE_PERIODIC_REPORT),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessIdleReport,
                analog_pattern: idleperiod_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({IDLE_END_HEADER}).*"),
                report_pattern: new Regex(PATTERN_IDLE_END_REPORT),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessIdleReport,
                analog_pattern: idleend_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({SPEED_END_HEADER}).*"),
                report_pattern: new Regex(PATTERN_SPEED_END_REPORT),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessSpeedReport,
                analog_pattern: speedend_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({ANALOG_REPORT_HEADER}\\()(Voltage|Fueltheft|Temperature|Usage).*"),
                report_pattern: new Regex(PATTERN_ANALOG_LIST_REPORT),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessAnalogListReport,
                analog_pattern: analoglist_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*(odometer|version|cell id|cell ident|statcnt|\\bping\\b|timezone|\\bstatus\\b|gprs).*"),
                report_pattern: version_pattern,
                convertFunction: TramigoLegacyProcessor.ProcessVersionReport
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*(\\beof\\b|language file|trackers configured).*"),
                report_pattern: version_lf_pattern_only,
                convertFunction: TramigoLegacyProcessor.ProcessVersionReport
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({ANALOG_MIN_RANGE_REPORT_HEADER}).*"),
                report_pattern: analog_min_range,
                convertFunction: TramigoLegacyProcessor.ProcessAnalogMinRangeReport
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({ANALOG_MAX_RANGE_REPORT_HEADER}).*"),
                report_pattern: analog_max_range,
                convertFunction: TramigoLegacyProcessor.ProcessAnalogMaxRangeReport
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({ANALOG_MIN_VOLTAGE_REPORT_HEADER}).*"),
                report_pattern: analog_min_voltage,
                convertFunction: TramigoLegacyProcessor.ProcessAnalogMinVoltageReport
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({ANALOG_MAX_VOLTAGE_REPORT_HEADER}).*"),
                report_pattern: analog_max_voltage,
                convertFunction: TramigoLegacyProcessor.ProcessAnalogMaxVoltageReport
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({ANALOG_UNIT_REPORT_HEADER}).*"),
                report_pattern: analog_unit,
                convertFunction: TramigoLegacyProcessor.ProcessAnalogUnitReport
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({POWERCUT_HEADER}).*"),
                report_pattern: new Regex(PATTERN_BASE_MAIN_REPORT),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessMainBaseAsMotionAlarm,
                analog_pattern: main_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({ANALOG_FUEL_THEFT_HEADER}).*"),
                report_pattern: new Regex(PATTERN_BASE_MAIN_REPORT),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessBaseMainReport,
                analog_pattern: main_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({GPS_JAMMING_DETECTED}).*"),
                report_pattern: new Regex(PATTERN_BASE_MAIN_REPORT),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessBaseMainReport,
                analog_pattern: main_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({GPS_JAMMING_OVER}).*"),
                report_pattern: new Regex(PATTERN_BASE_MAIN_REPORT),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessBaseMainReport,
                analog_pattern: main_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({SENSOR_ON_NAMED_HEADER}).*"),
                report_pattern: new Regex(PATTERN_BASE_MAIN_REPORT),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessMainBaseAsMotionAlarm,
                analog_pattern: main_pattern
                ),
            new HeaderMap(
                header_pattern: new Regex($"(?i).*({SENSOR_OFF_NAMED_HEADER}).*"),
                report_pattern: new Regex(PATTERN_BASE_MAIN_REPORT),
                eventID: TRANSPORT_PRO_72_EVENTS.EVENT_MOVEMENT_NONE,
                convertFunction: TramigoLegacyProcessor.ProcessMainBaseAsMotionAlarm,
                analog_pattern: main_pattern
                ),
        };
#endif
    }
}
