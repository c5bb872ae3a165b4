/*
 * Defines the regular expressions that split Queclink text messages into named fields. Each full
 * pattern anchors on a +RESP:, +BUFF: or +ACK: header, captures one comma-free field per named
 * group and requires the closing $. Everything is static and built once during type
 * initialization, in the order written, so string patterns must appear above the Regex objects
 * built from them. Layouts of one message type are told apart mainly by field count, by the
 * optional VIN slot and by device-specific variants such as GL501 and GV50M. Header-only and
 * tail-only regexes read common fields from lines that no full layout fits.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using Microsoft.Extensions.Configuration;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.Text.Json;

namespace QuariVan
{
    public partial class QueclinkProcessor : TMProcessor
    {
        /// <summary>
        /// The new modifier hides any inherited member named logger inside this class, so code in
        /// QueclinkProcessor that refers to logger writes through this instance.
        /// GetCurrentClassLogger names the logger after the declaring class, so NLog rules can
        /// filter this processor's output on its own. Because the field is static, every instance
        /// shares one logger.
        /// </summary>
        new private static NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        #region Đinh nghĩa lại các Regular Expression trước khi xử lý gói tin 
        /// <summary>
        /// The placeholder becomes [^,]*?, so this pattern accepts any report name and checks only
        /// the layout. No group can cross a comma and both ends are anchored, so the line must hold
        /// exactly 21 fields after the name, or 22 when the optional VIN slot is used; that slot
        /// takes only an empty field or one of 16 or 17 characters. Example: 21 fields match with
        /// VIN unset, while 22 fields whose third field is 10 characters long fail. This string
        /// must stay above _rgxGtPosition, because static initializers run in textual order and a
        /// still-null pattern would make type initialization throw.
        /// </summary>
        public static readonly string PATTERN_GTPOSITION = @"^\+(RESP|BUFF):__KEYWORD__,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<Reserved1>[^,]*?),(?<ReportIDType>[^,]*?),(?<Number>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$".Replace("__KEYWORD__", "[^,]*?");
        /// <summary>
        /// Same layout as PATTERN_GTPOSITION, but the placeholder becomes the literal GTTOW, so a
        /// match also confirms the message type. The leading \+ and the \$ are escaped because +
        /// and $ are regex metacharacters. The final unescaped $ is the end anchor, so after the
        /// closing dollar sign nothing may follow except, under .NET rules, one trailing newline.
        /// </summary>
        public static readonly string PATTERN_GTTOW = @"^\+(RESP|BUFF):__KEYWORD__,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<Reserved1>[^,]*?),(?<ReportIDType>[^,]*?),(?<Number>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$".Replace("__KEYWORD__", "GTTOW");
        /// <summary>
        /// Fixes the keyword to GTGEO. The alternation (RESP|BUFF) is an unnamed group, and .NET
        /// numbers unnamed groups before named ones, so Groups[1] holds RESP or BUFF and Groups[2]
        /// is the wrapper around the optional VIN slot. A caller can therefore tell the two header
        /// kinds apart without a named group.
        /// </summary>
        public static readonly string PATTERN_GTGEO = @"^\+(RESP|BUFF):__KEYWORD__,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<Reserved1>[^,]*?),(?<ReportIDType>[^,]*?),(?<Number>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$".Replace("__KEYWORD__", "GTGEO");
        /// <summary>
        /// Fixes the keyword to GTSPD. The lazy *? quantifiers do not change what is captured here.
        /// Each group is limited to [^,] and must be followed by a comma or the closing \$, so
        /// every group ends exactly at its field's delimiter whichever quantifier is used.
        /// </summary>
        public static readonly string PATTERN_GTSPD = @"^\+(RESP|BUFF):__KEYWORD__,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<Reserved1>[^,]*?),(?<ReportIDType>[^,]*?),(?<Number>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$".Replace("__KEYWORD__", "GTSPD");
        /// <summary>
        /// Fixes the keyword to GTRTL. Every field uses *, so empty fields are legal. In a line
        /// such as +RESP:GTRTL,a,b,,c,… the empty field is captured as an empty string, which means
        /// Speed or Altitude can come back as "" and a numeric parse of it will fail.
        /// </summary>
        public static readonly string PATTERN_GTRTL = @"^\+(RESP|BUFF):__KEYWORD__,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<Reserved1>[^,]*?),(?<ReportIDType>[^,]*?),(?<Number>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$".Replace("__KEYWORD__", "GTRTL");
        /// <summary>
        /// Fixes the keyword to GTDOG. Worked case for the VIN slot: with 22 fields whose third is
        /// 17 characters, VIN takes that field and DeviceName takes the fourth. With 22 fields
        /// whose third is empty, VIN captures an empty string and its Group.Success is still true,
        /// so only the captured length shows whether a real VIN was sent.
        /// </summary>
        public static readonly string PATTERN_GTDOG = @"^\+(RESP|BUFF):__KEYWORD__,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<Reserved1>[^,]*?),(?<ReportIDType>[^,]*?),(?<Number>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$".Replace("__KEYWORD__", "GTDOG");
        /// <summary>
        /// Fixes the keyword to GTIGL. The .Replace call runs once, while the static field is
        /// initialized, so keyword substitution costs nothing per message. This is a plain string,
        /// not a Regex, so it has to be given to a Regex constructor or a static Regex method
        /// before it can match anything.
        /// </summary>
        public static readonly string PATTERN_GTIGL = @"^\+(RESP|BUFF):__KEYWORD__,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<Reserved1>[^,]*?),(?<ReportIDType>[^,]*?),(?<Number>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$".Replace("__KEYWORD__", "GTIGL");
        /// <summary>
        /// Fixes the keyword to GTVGL. The keyword is inserted without escaping. These five-letter
        /// names contain no regex metacharacters, but a replacement value containing characters
        /// such as . or + would change what the pattern matches.
        /// </summary>
        public static readonly string PATTERN_GTVGL = @"^\+(RESP|BUFF):__KEYWORD__,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<Reserved1>[^,]*?),(?<ReportIDType>[^,]*?),(?<Number>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$".Replace("__KEYWORD__", "GTVGL");
        /// <summary>
        /// Fixes the keyword to GTNMR. Matching is all-or-nothing over the whole input string.
        /// Without RegexOptions.Multiline, ^ anchors only at position 0, so a line with a leading
        /// space, or with extra text after the closing \$, fails instead of matching in part.
        /// </summary>
        public static readonly string PATTERN_GTNMR = @"^\+(RESP|BUFF):__KEYWORD__,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<Reserved1>[^,]*?),(?<ReportIDType>[^,]*?),(?<Number>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$".Replace("__KEYWORD__", "GTNMR");

        // có thêm thông số pin, và nhiệt độ tiến trình, giá trị điện áp ngoài: ExternalPowerVoltage
        public static readonly string PATTERN_GTPOSITION_GL501 = @"^\+(RESP|BUFF):__KEYWORD__,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<DeviceName>[^,]*?),(?<ExternalPowerVoltage>[^,]*?),(?<ReportIDType>[^,]*?),(?<Number>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<CSQRSSI>[^,]*?),(?<CSQBER>[^,]*?),(?<HourMeterCount>[^,]*?),(?<BatteryPercentage>[^,]*?),(?<ModeSelection>[^,]*?),(?<MovementStatus>[^,]*?),(?<Temperature>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$".Replace("__KEYWORD__", "[^,]*?");
        /// <summary>
        /// GL501 form with the keyword fixed to GTGEO. It has no VIN slot and puts
        /// ExternalPowerVoltage where the generic layout has Reserved1, then adds CSQRSSI, CSQBER,
        /// HourMeterCount, BatteryPercentage, ModeSelection, MovementStatus and Temperature. That
        /// gives exactly 26 fields after the keyword. The generic layouts take 21 or 22 fields, so
        /// a line fits one family or the other, never both. A group this layout lacks, such as
        /// Mileage, comes back from Groups[...] with Success false and an empty Value rather than
        /// throwing.
        /// </summary>
        public static readonly string PATTERN_GTGEO_GL501 = @"^\+(RESP|BUFF):__KEYWORD__,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<DeviceName>[^,]*?),(?<ExternalPowerVoltage>[^,]*?),(?<ReportIDType>[^,]*?),(?<Number>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<CSQRSSI>[^,]*?),(?<CSQBER>[^,]*?),(?<HourMeterCount>[^,]*?),(?<BatteryPercentage>[^,]*?),(?<ModeSelection>[^,]*?),(?<MovementStatus>[^,]*?),(?<Temperature>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$".Replace("__KEYWORD__", "GTGEO");
        /// <summary>
        /// GL501 form with the keyword fixed to GTRTL. From field 1 up to CellID at field 17, this
        /// layout and the generic one without VIN place the shared names at the same positions, so
        /// Longitude is field 11 in both. After CellID they diverge: field 19 is Mileage in the
        /// generic layout but CSQBER here.
        /// </summary>
        public static readonly string PATTERN_GTRTL_GL501 = @"^\+(RESP|BUFF):__KEYWORD__,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<DeviceName>[^,]*?),(?<ExternalPowerVoltage>[^,]*?),(?<ReportIDType>[^,]*?),(?<Number>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<CSQRSSI>[^,]*?),(?<CSQBER>[^,]*?),(?<HourMeterCount>[^,]*?),(?<BatteryPercentage>[^,]*?),(?<ModeSelection>[^,]*?),(?<MovementStatus>[^,]*?),(?<Temperature>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$".Replace("__KEYWORD__", "GTRTL");
        /// <summary>
        /// GL501 form with the keyword fixed to GTDOG. Every anchored layout in this file ends with
        /// SendTime and CountNumber as its last two fields. That shared ending is what lets
        /// _rgxTailFields read both values without knowing the message type.
        /// </summary>
        public static readonly string PATTERN_GTDOG_GL501 = @"^\+(RESP|BUFF):__KEYWORD__,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<DeviceName>[^,]*?),(?<ExternalPowerVoltage>[^,]*?),(?<ReportIDType>[^,]*?),(?<Number>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<CSQRSSI>[^,]*?),(?<CSQBER>[^,]*?),(?<HourMeterCount>[^,]*?),(?<BatteryPercentage>[^,]*?),(?<ModeSelection>[^,]*?),(?<MovementStatus>[^,]*?),(?<Temperature>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$".Replace("__KEYWORD__", "GTDOG");
        /// <summary>
        /// GL501 form with the keyword fixed to GTNMR. With no optional VIN slot, field positions
        /// here never shift: DeviceName is always field 3. In the generic layouts DeviceName moves
        /// to field 4 whenever the VIN slot is filled.
        /// </summary>
        public static readonly string PATTERN_GTNMR_GL501 = @"^\+(RESP|BUFF):__KEYWORD__,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<DeviceName>[^,]*?),(?<ExternalPowerVoltage>[^,]*?),(?<ReportIDType>[^,]*?),(?<Number>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<CSQRSSI>[^,]*?),(?<CSQBER>[^,]*?),(?<HourMeterCount>[^,]*?),(?<BatteryPercentage>[^,]*?),(?<ModeSelection>[^,]*?),(?<MovementStatus>[^,]*?),(?<Temperature>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$".Replace("__KEYWORD__", "GTNMR");
        #endregion

        #region CAC LOAI REGEX KHOP TOI CAC THONG TIN CHUNG CAC LOAI MAU TIN UNTRACKED
        // Khớp tới các thông tin chung của mọi mẫu tin
        private static readonly Regex _rgxCommonFields = new Regex(@"^\+(RESP|BUFF):(?<ProtocolName>[^,]*?),(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),", RegexOptions.Compiled);

        // Khớp tới các thông tin SendTime và CountNumber cuối mẫu tin
        private static readonly Regex _rgxTailFields = new Regex(@".*,(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        /// <summary>
        /// Prefix-only match for heartbeat acknowledgements. It requires the literal +ACK:GTHBD
        /// header, captures ProtocolName, ProtocolVersion, UniqueID and DeviceName, and has no end
        /// anchor, so any number of fields may follow DeviceName's comma. Example:
        /// +ACK:GTHBD,v,id,name,t,n$ matches, and so does the same line with extra fields, whereas
        /// _rgxGtHbd demands exactly five. A line that ends right after DeviceName, with no further
        /// comma, fails. Like every Regex here, it is a static readonly instance built with
        /// RegexOptions.Compiled, so it is compiled once at type initialization and can be shared
        /// across threads.
        /// </summary>
        private static readonly Regex _rgxGtHbdFields = new Regex(@"^\+(ACK):(?<ProtocolName>GTHBD),(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<DeviceName>[^,]*?),", RegexOptions.Compiled);

        // Khớp tới các mẫu tin Untracked có mẫu chung là:
        // +ACK:GTxxx,<ProtocolVersion>,<UniqueID>,<DeviceName>,<SendTime>,<CountNumber>$
        private static readonly Regex _rgxAckFields = new Regex(@"^\+(ACK):(?<ProtocolName>[^,]*?),(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<DeviceName>[^,]*?),", RegexOptions.Compiled);

        // Khớp tới các loại mẫu tin Untracked GTPOSTION, GTTOW, GTGEO, GTSPD, GTRTL, GTDOG
        private static readonly Regex _rgxGtPosition = new Regex(PATTERN_GTPOSITION, RegexOptions.Compiled);

        // Khớp tới các loại mẫu tin của thiết bị GL501
        private static readonly Regex _rgxGtPositionGl501m = new Regex(PATTERN_GTPOSITION_GL501, RegexOptions.Compiled);

        //2.1 GTFRI–Fixed Report Information Message
        private static readonly Regex _rgxGtFri = new Regex(@"^\+(RESP|BUFF):GTFRI,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<ExternalPowerVoltage>[^,]*?),(?<ReportIDType>[^,]*?),(?<Number>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<Mileage>[^,]*?),(?<HourMeterCount>[^,]*?),(?<Reserved3>[^,]*?),(?<Reserved4>[^,]*?),(?<Reserved5>[^,]*?),(?<DeviceStatus>[^,]*?),(?<EngineRPM>[^,]*?),(?<FuelConsumption>[^,]*?),(?<FuelLevelInput>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);
        /// <summary>
        /// Second GTFRI layout. It has no VIN slot, and after HourMeterCount it carries
        /// BatteryPercentage, DeviceStatus, Reserved3 and Temperature instead of the Reserved,
        /// EngineRPM and fuel fields of _rgxGtFri. It needs exactly 26 fields after GTFRI, against
        /// 29 or 30 for _rgxGtFri, so no line matches both. A 26-field GTFRI line also fits the
        /// keyword-free PATTERN_GTPOSITION_GL501 shape under different names, with field 22 as
        /// DeviceStatus here but ModeSelection there. Whichever regex a caller tries first
        /// therefore decides the group names it sees.
        /// </summary>
        private static readonly Regex _rgxGtFriGv50m = new Regex(@"^\+(RESP|BUFF):GTFRI,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<DeviceName>[^,]*?),(?<ExternalPowerVoltage>[^,]*?),(?<ReportIDType>[^,]*?),(?<Number>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<Mileage>[^,]*?),(?<HourMeterCount>[^,]*?),(?<BatteryPercentage>[^,]*?),(?<DeviceStatus>[^,]*?),(?<Reserved3>[^,]*?),(?<Temperature>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //2.4 GTEPS–Extended Positioning Message for Fixed Report
        private static readonly Regex _rgxGtEps = new Regex(@"^\+(RESP|BUFF):GTEPS,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<ExternalPowerVoltage>[^,]*?),(?<ReportIDType>[^,]*?),(?<Number>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //2.5 GTGES–Extended Geo-Fence Message
        private static readonly Regex _rgxGtGes = new Regex(@"^\+(RESP|BUFF):GTGES,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<Reserved>[^,]*?),(?<ReportIDType>[^,]*?),(?<TriggerMode>[^,]*?),(?<Radius>[^,]*?),(?<CheckInterval>[^,]*?),(?<Number>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //2.6 GTINF–Information Message
        private static readonly Regex _rgxGtInf = new Regex(@"^\+(RESP|BUFF):GTINF,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<MotionStatus>[^,]*?),(?<ICCID>[^,]*?),(?<CSQRSSI>[^,]*?),(?<CSQBER>[^,]*?),(?<ExternalPowerSupply>[^,]*?),(?<ExternalPowerVoltage>[^,]*?),(?<Reserved1>[^,]*?),(?<BackupBatteryVoltage>[^,]*?),(?<Charging>[^,]*?),(?<LEDOn>[^,]*?),(?<Reserved2>[^,]*?),(?<Reserved3>[^,]*?),(?<LastFixUTCTime>[^,]*?),(?<Reserved4>[^,]*?),(?<Reserved5>[^,]*?),(?<Reserved6>[^,]*?),(?<Reserved7>[^,]*?),(?<Reserved8>[^,]*?),(?<TimeZoneOffset>[^,]*?),(?<DaylightSaving>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //2.7 GTGPS-GNSS Status Information Message
        private static readonly Regex _rgxGtGps = new Regex(@"^\+(RESP|BUFF):GTGPS,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<Reserved1>[^,]*?),(?<Reserved2>[^,]*?),(?<Reserved3>[^,]*?),(?<ReportCompositionMask>[^,]*?),(?<CurrentGNSSAntenna>[^,]*?),(?<Reserved4>[^,]*?),(?<LastFixUTCTime>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //2.8 GTALM–Alert Configuration Feedback
        private static readonly Regex _rgxGtAlm = new Regex(@"^\+(RESP|BUFF):GTALM,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<TotalPackets>[^,]*?),(?<CurrentPacket>[^,]*?),(?<Configurations>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //2.9 GTALS–Sub-AT Configuration Feedback
        private static readonly Regex _rgxGtAls = new Regex(@"^\+(RESP|BUFF):GTALS,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<SubATCommand>[^,]*?),(?<Mode>[^,]*?),(?<DiscardNoFix>[^,]*?),(?<Reserved1>[^,]*?),(?<PeriodEnable>[^,]*?),(?<StartTime>[^,]*?),(?<EndTime>[^,]*?),(?<Reserved2>[^,]*?),(?<SendInterval>[^,]*?),(?<Distance>[^,]*?),(?<Mileage>[^,]*?),(?<Reserved3>[^,]*?),(?<CornerReport>[^,]*?),(?<IGFReportInterval>[^,]*?),(?<Reserved4>[^,]*?),(?<Reserved5>[^,]*?),(?<Reserved6>[^,]*?),(?<Reserved7>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.3 Cellular Information Message
        private static readonly Regex _rgxGtCid = new Regex(@"^\+(RESP|BUFF):GTCID,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<ICCID>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.4 Cellular Signal Strength Message
        private static readonly Regex _rgxGtCsq = new Regex(@"^\+(RESP|BUFF):GTCSQ,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<CSQRSSI>[^,]*?),(?<CSQBER>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.5 Version Information Message
        private static readonly Regex _rgxGtVer = new Regex(@"^\+(RESP|BUFF):GTVER,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<DeviceType>[^,]*?),(?<SoftwareVersion>[^,]*?),(?<HardwareVersion>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.7 Power Supply Message/Battery Information Message
        private static readonly Regex _rgxGtBat = new Regex(@"^\+(RESP|BUFF):GTBAT,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<ExternalPowerSupply>[^,]*?),(?<ExternalPowerVoltage>[^,]*?),(?<Reserved1>[^,]*?),(?<BackupBatteryVoltage>[^,]*?),(?<Charging>[^,]*?),(?<LEDOn>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.11 Device Time-Zone Message
        private static readonly Regex _rgxGtTmz = new Regex(@"^\+(RESP|BUFF):GTTMZ,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<TimeZoneOffset>[^,]*?),(?<DaylightSaving>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.12 GPS Information Message
        private static readonly Regex _rgxGtGsv = new Regex(@"^\+(RESP|BUFF):GTGSV,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<SVCount>[^,]*?),(?<SVIDPwer>.*),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.14 ATI Response Message
        private static readonly Regex _rgxGtAti = new Regex(@"^\+(RESP|BUFF):GTATI,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<DeviceType>[^,]*?),(?<ATIMask>.*),(?<FirmwareVersion>.*),(?<MCUFirmwareVersion>[^,]*?),(?<OBDFirmwareVersion>[^,]*?),(?<ModemFirmwareVersion>.*),(?<HardwareVersion>.*),(?<ModemHardwareVersion>[^,]*?),(?<SensorID>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.15 PNA Response Message
        private static readonly Regex _rgxGtPna = new Regex(@"^\+(RESP|BUFF):GTPNA,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.16 PFA Response Message
        private static readonly Regex _rgxGtPfa = new Regex(@"^\+(RESP|BUFF):GTPFA,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.17 PDP Response Message
        private static readonly Regex _rgxGtPdp = new Regex(@"^\+(RESP|BUFF):GTPDP,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.18 GTMPN-Network Positioning Information Message for an Incidental report
        private static readonly Regex _rgxGtMpn = new Regex(@"^\+(RESP|BUFF):GTMPN,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.19 GTMPF-Network Positioning Information Message for a Fixed Report
        private static readonly Regex _rgxGtMpf = new Regex(@"^\+(RESP|BUFF):GTMPF,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.20 GTBTC-Network Positioning Information Message for a Bluetooth ID Report
        private static readonly Regex _rgxGtBtc = new Regex(@"^\+(RESP|BUFF):GTBTC,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.21 GTSTC-Network Positioning Information Message for a Start Traveling Report
        private static readonly Regex _rgxGtStc = new Regex(@"^\+(RESP|BUFF):GTSTC,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<Reserved1>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.22 GTBPL-Network Positioning Information Message for a Backup Battery Low Report
        private static readonly Regex _rgxGtBpl = new Regex(@"^\+(RESP|BUFF):GTBPL,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<BackupBatteryVoltage>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);
        /// <summary>
        /// Alternative GTBPL layout. It has EventState1, EventState2 and Number where _rgxGtBpl has
        /// BackupBatteryVoltage, and after CellID it adds CSQRSSI, CSQBER, Reserved,
        /// BatteryPercentage, ModeSelection, MovementStatus and one more field before the tail. It
        /// needs 26 fields after GTBPL, or 27 with VIN, while _rgxGtBpl needs 18 or 19, so a line
        /// matches at most one of the two. The optional VIN slot works as in the other RESP/BUFF
        /// layouts: empty or 16 to 17 characters.
        /// </summary>
        private static readonly Regex _rgxGtBpl2 = new Regex(@"^\+(RESP|BUFF):GTBPL,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<EventState1>[^,]*?),(?<EventState2>[^,]*?),(?<Number>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<CSQRSSI>[^,]*?),(?<CSQBER>[^,]*?),(?<Reserved>[^,]*?),(?<BatteryPercentage>[^,]*?),(?<ModeSelection>[^,]*?),(?<MovementStatus>[^,]*?),(?<Temperatur>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.23 GTSTT-Network Positioning Information Message for a Stop Report
        private static readonly Regex _rgxGtStt = new Regex(@"^\+(RESP|BUFF):GTSTT,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<MotionStatus>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.24 GTIGN-Network Positioning Information Message for an Ignition-On Report
        private static readonly Regex _rgxGtIgn = new Regex(@"^\+(RESP|BUFF):GTIGN,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<DurationOfIgnitionOff>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<HourMeterCount>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.25 GTIGF-Network Positioning Information Message for an Ignition-Off Report
        private static readonly Regex _rgxGtIgf = new Regex(@"^\+(RESP|BUFF):GTIGF,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<DurationOfIgnitionOn>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<HourMeterCount>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.26 GTVGN-Network Positioning Information Message for a VGN Report
        private static readonly Regex _rgxGtVgn = new Regex(@"^\+(RESP|BUFF):GTVGN,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<ReportType>[^,]*?),(?<DurationOfIgnitionOff>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<HourMeterCount>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);
        /// <summary>
        /// GTVGF counterpart of _rgxGtVgn, with the same positions and DurationOfIgnitionOn in
        /// place of DurationOfIgnitionOff. It needs 21 fields after GTVGF, or 22 with VIN, which is
        /// the same count as the keyword-free PATTERN_GTPOSITION. A GTVGF line therefore fits that
        /// shape too, but with shifted meanings: the generic pattern reads Longitude from field 11,
        /// which GTVGF uses for Latitude, and calls field 4 Reserved1 instead of ReportType.
        /// </summary>
        private static readonly Regex _rgxGtVgf = new Regex(@"^\+(RESP|BUFF):GTVGF,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<ReportType>[^,]*?),(?<DurationOfIgnitionOn>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<HourMeterCount>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);
        /// <summary>
        /// The pattern text is identical to _rgxGtVgn's, so both regexes accept exactly the same
        /// GTVGN lines and return the same groups with the same values. Because this is a separate
        /// Regex object, editing its pattern leaves _rgxGtVgn unchanged, and the reverse holds too.
        /// </summary>
        private static readonly Regex _rgxGtGv50mVgn = new Regex(@"^\+(RESP|BUFF):GTVGN,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<ReportType>[^,]*?),(?<DurationOfIgnitionOff>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<HourMeterCount>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);
        /// <summary>
        /// The pattern text is identical to _rgxGtVgf's. Worked count: 21 fields after GTVGF
        /// without VIN, 22 with it. If the third field is non-empty and, for example, 15 characters
        /// long, only the 21-field form can match, because the VIN slot rejects any length from 1
        /// to 15 and any length above 17.
        /// </summary>
        private static readonly Regex _rgxGtGv50mVgf = new Regex(@"^\+(RESP|BUFF):GTVGF,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<ReportType>[^,]*?),(?<DurationOfIgnitionOn>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<HourMeterCount>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.27 GTIDN-Network Positioning Information Message for an Ignition-off Duration Exceed Report
        private static readonly Regex _rgxGtIdn = new Regex(@"^\+(RESP|BUFF):GTIDN,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<Reserved1>[^,]*?),(?<Reserved2>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved3>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.28 GTSTR-Network Positioning Information Message for a Stationary rotation Report
        private static readonly Regex _rgxGtStr = new Regex(@"^\+(RESP|BUFF):GTSTR,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<Reserved1>[^,]*?),(?<Reserved2>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved3>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.29 GTSTP-Network Positioning Information Message for a Stationary rotation Stop Report
        private static readonly Regex _rgxGtStp = new Regex(@"^\+(RESP|BUFF):GTSTP,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<Reserved1>[^,]*?),(?<Reserved2>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved3>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.30 GTLSP-Network Positioning Information Message for a Stationary rotation stop Sensor Positioning
        private static readonly Regex _rgxGtLsp = new Regex(@"^\+(RESP|BUFF):GTLSP,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<Reserved1>[^,]*?),(?<Reserved2>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved3>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.31 GTIDF-Network Positioning Information Message for Idling Report
        private static readonly Regex _rgxGtIdf = new Regex(@"^\+(RESP|BUFF):GTIDF,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<MotionStatus>[^,]*?),(?<DurationOfIdlingStatus>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.32 GTGSM-Network Positioning Information Message for a Jamming Report
        private static readonly Regex _rgxGtGsm = new Regex(@"^\+(RESP|BUFF):GTGSM,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<FixType>[^,]*?),(?<MCC1>[^,]*?),(?<MNC1>[^,]*?),(?<LAC1>[^,]*?),(?<CellID1>[^,]*?),(?<RXLevel1>[^,]*?),(?<Reserved1>[^,]*?),(?<MCC2>[^,]*?),(?<MNC2>[^,]*?),(?<LAC2>[^,]*?),(?<CellID2>[^,]*?),(?<RXLevel2>[^,]*?),(?<Reserved2>[^,]*?),(?<MCC3>[^,]*?),(?<MNC3>[^,]*?),(?<LAC3>[^,]*?),(?<CellID3>[^,]*?),(?<RXLevel3>[^,]*?),(?<Reserved3>[^,]*?),(?<MCC4>[^,]*?),(?<MNC4>[^,]*?),(?<LAC4>[^,]*?),(?<CellID4>[^,]*?),(?<RXLevel4>[^,]*?),(?<Reserved4>[^,]*?),(?<MCC5>[^,]*?),(?<MNC5>[^,]*?),(?<LAC5>[^,]*?),(?<CellID5>[^,]*?),(?<RXLevel5>[^,]*?),(?<Reserver5>[^,]*?),(?<MCC6>[^,]*?),(?<MNC6>[^,]*?),(?<LAC6>[^,]*?),(?<CellID6>[^,]*?),(?<RXLevel6>[^,]*?),(?<Reserved6>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<RXLevel>[^,]*?),(?<Reserved7>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.33 GTCRA-Network Positioning Information Message for a Crash Report
        private static readonly Regex _rgxGtCra = new Regex(@"^\+(RESP|BUFF):GTCRA,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<CrashCounter>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.34 GTASC-Accelerometer Status Information Message
        private static readonly Regex _rgxGtAsc = new Regex(@"^\+(RESP|BUFF):GTASC,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<X_Forward>[^,]*?),(?<Y_Forward>[^,]*?),(?<Z_Forward>[^,]*?),(?<X_Side>[^,]*?),(?<Y_Side>[^,]*?),(?<Z_Side>[^,]*?),(?<X_Vertical>[^,]*?),(?<Y_Vertical>[^,]*?),(?<Z_Vertical>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Heading>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.35 GTGSS-GPS and Satellite Signal Strength Information Message
        private static readonly Regex _rgxGtGss = new Regex(@"^\+(RESP|BUFF):GTGSS,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<GNSSSignal>[^,]*?),(?<SatelliteNumber>[^,]*?),(?<MotionStatus>[^,]*?),(?<Reserved1>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.36 GTRMD-Roaming Information Message
        private static readonly Regex _rgxGtRmd = new Regex(@"^\+(RESP|BUFF):GTRMD,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<RoamingState>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.37 GTUPC-Upgrade Performing Completion Message
        private static readonly Regex _rgxGtUpc = new Regex(@"^\+(RESP|BUFF):GTUPC,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<CommandID>[^,]*?),(?<Result>[^,]*?),(?<DownloadURL>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.38 GTEUC-External Upgrade Performing Completion Message
        private static readonly Regex _rgxGtEuc = new Regex(@"^\+(RESP|BUFF):GTEUC,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<CommandID>[^,]*?),(?<Result>[^,]*?),(?<DownloadURL>[^,]*?),(?<IdentifierNumber>[^,]*?),(?<Reserved1>[^,]*?),(?<Reserved2>[^,]*?),(?<Reserved3>[^,]*?),(?<Reserved4>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.39 GTCRD-Crash Rush Data Message
        private static readonly Regex _rgxGtCrd = new Regex(@"^\+(RESP|BUFF):GTCRD,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<CrashCounter>[^,]*?),(?<DataType>[^,]*?),(?<TotalFrame>[^,]*?),(?<FrameNumber>[^,]*?),(?<Data>.*),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.40 GTOBD-OBD Information Message
        private static readonly Regex _rgxGtObd = new Regex(@"^\+(RESP|BUFF):GTOBD,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<VIN>[^,]*?),(?<DeviceName>[^,]*?),(?<ReportType>[^,]*?),(?<ReportMask>[^,]*?),(?<VIN2>[^,]*?),(?<OBDConnection>[^,]*?),(?<OBDPowerVoltage>.*),(?<SupportedPIDs>[^,]*?),(?<EngineRPM>.*),(?<VehicleSpeed>.*),(?<EngineTemperature>[^,]*?),(?<FuelConsumption>.*),(?<DTCsClearedDistance>.*),(?<MILActivatedDistance>[^,]*?),(?<MILStatus>.*),(?<NumberOfDTCs>.*),(?<DiagnosticTroubleCodes>[^,]*?),(?<ThrottlePosition>.*),(?<EngineLoad>.*),(?<FuelLevelInput>[^,]*?),(?<OBDProtocol>.*),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);
        /// <summary>
        /// GTOBD layout that appends MCC, MNC, LAC, CellID, Reserved1 and Mileage after
        /// OBDProtocol. VIN here is a required field rather than the optional slot, and VIN2 is a
        /// separate field later on. Groups written with .* instead of [^,]*? can contain commas, so
        /// this layout does not fix an exact field count. The greedy OBDPowerVoltage is the first
        /// such group, so it absorbs any surplus fields. Every .* group also adds backtracking work
        /// when a line fails to match.
        /// </summary>
        private static readonly Regex _rgxGtObd30WithMcc = new Regex(@"^\+(RESP|BUFF):GTOBD,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<VIN>[^,]*?),(?<DeviceName>[^,]*?),(?<ReportType>[^,]*?),(?<ReportMask>[^,]*?),(?<VIN2>[^,]*?),(?<OBDConnection>[^,]*?),(?<OBDPowerVoltage>.*),(?<SupportedPIDs>[^,]*?),(?<EngineRPM>.*),(?<VehicleSpeed>.*),(?<EngineTemperature>[^,]*?),(?<FuelConsumption>.*),(?<DTCsClearedDistance>.*),(?<MILActivatedDistance>[^,]*?),(?<MILStatus>.*),(?<NumberOfDTCs>.*),(?<DiagnosticTroubleCodes>[^,]*?),(?<ThrottlePosition>.*),(?<EngineLoad>.*),(?<FuelLevelInput>[^,]*?),(?<OBDProtocol>.*),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<Mileage>[^,]*?)(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);
        /// <summary>
        /// GTOBD layout that appends a full position block, GNSSAccuracy through Mileage, after
        /// OBDProtocol. Counting each group as one field gives a minimum of 38 fields after the
        /// keyword. Because the .* groups can span commas, longer lines still match, and the greedy
        /// OBDPowerVoltage takes the surplus. For the same reason a 38-field line also satisfies
        /// _rgxGtObd, whose minimum is 25: its .* groups swallow the position block. When both are
        /// tried, only trying this one first yields Latitude and Longitude as named groups.
        /// </summary>
        private static readonly Regex _rgxGtObd38WithLoc = new Regex(@"^\+(RESP|BUFF):GTOBD,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<VIN>[^,]*?),(?<DeviceName>[^,]*?),(?<ReportType>[^,]*?),(?<ReportMask>[^,]*?),(?<VIN2>[^,]*?),(?<OBDConnection>[^,]*?),(?<OBDPowerVoltage>.*),(?<SupportedPIDs>[^,]*?),(?<EngineRPM>.*),(?<VehicleSpeed>.*),(?<EngineTemperature>[^,]*?),(?<FuelConsumption>.*),(?<DTCsClearedDistance>.*),(?<MILActivatedDistance>[^,]*?),(?<MILStatus>.*),(?<NumberOfDTCs>.*),(?<DiagnosticTroubleCodes>[^,]*?),(?<ThrottlePosition>.*),(?<EngineLoad>.*),(?<FuelLevelInput>[^,]*?),(?<OBDProtocol>.*),(?<GNSSAccuracy>[^,]*?),(?<Speed>.*),(?<Azimuth>.*),(?<Altitude>[^,]*?),(?<Longitude>.*),(?<Latitude>.*),(?<GNSSUTCTime>[^,]*?),(?<MCC>.*),(?<MNC>.*),(?<LAC>[^,]*?),(?<CellID>.*),(?<Reserved>.*),(?<Mileage>.*),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.41 GTOPN-OBD Plug-in Network Location Information Message
        private static readonly Regex _rgxGtOpn = new Regex(@"^\+(RESP|BUFF):GTOPN,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<VIN>[^,]*?),(?<DeviceName>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.42 GTOPF-OBD Plug-in Positioning Information Message
        private static readonly Regex _rgxGtOpf = new Regex(@"^\+(RESP|BUFF):GTOPF,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<VIN>[^,]*?),(?<DeviceName>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.44 GTJES-OBD Journey Eco Summary Message
        private static readonly Regex _rgxGtJes = new Regex(@"^\+(RESP|BUFF):GTJES,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<VIN>[^,]*?),(?<DeviceName>[^,]*?),(?<JESMask>[^,]*?),(?<JourneyConsumption>[^,]*?),(?<MaxRPM>[^,]*?),(?<AverageRPM>[^,]*?),(?<MaxThrottlePosition>[^,]*?),(?<AverageThrottlePosition>[^,]*?),(?<MaxEngineLoad>[^,]*?),(?<AverageEngineLoad>[^,]*?),(?<TripMileage>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.45 GTOER-OBD Error Code Report Message
        private static readonly Regex _rgxGtOer = new Regex(@"^\+(RESP|BUFF):GTOER,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<VIN>[^,]*?),(?<DeviceName>[^,]*?),(?<Code>[^,]*?),(?<OBDProtocol>[^,]*?),(?<Reserved>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.46 GTOSM-OBD Series Message
        private static readonly Regex _rgxGtOsm = new Regex(@"^\+(RESP|BUFF):GTOSM,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<VIN>[^,]*?),(?<DeviceName>[^,]*?),(?<RecordID>[^,]*?),(?<RecordType>[^,]*?),(?<ReportMask>[^,]*?),(?<VIN2>[^,]*?),(?<OBDConnection>[^,]*?),(?<OBDPowerVoltage>[^,]*?),(?<SupportedPIDs>[^,]*?),(?<EngineRPM>[^,]*?),(?<VehicleSpeed>[^,]*?),(?<EngineTemperature>[^,]*?),(?<DTCsClearedDistance>[^,]*?),(?<MILActivatedDistance>[^,]*?),(?<MILStatus>[^,]*?),(?<NumberOfDTCs>[^,]*?),(?<DiagnosticTroubleCodes>[^,]*?),(?<ThrottlePosition>[^,]*?),(?<EngineLoad>[^,]*?),(?<FuelLevelInput>[^,]*?),(?<OBDProtocol>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.51 GTHBD-Heartbeat Message for Supported Terminal 
        private static readonly Regex _rgxGtHbd = new Regex(@"^\+(ACK):GTHBD,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<DeviceName>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.52 GTBAA–Universal Extra Port Message(For Channel-1)
        private static readonly Regex _rgxGtBaa = new Regex(@"^\+(RESP|BUFF):GTBAA,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<DeviceName>[^,]*?),(?<Index>[^,]*?),(?<AccessoryType>[^,]*?),(?<AccessoryModel>[^,]*?),(?<AlarmType>[^,]*?),(?<AppendMask>[^,]*?),(?<AccessoryName>[^,]*?),(?<AccessoryMAC>[^,]*?),(?<AccessoryConnectionStatus>[^,]*?),(?<AccessoryVoltage>[^,]*?),(?<AccessoryTemperature>[^,]*?),(?<AccessoryHumidity>[^,]*?),(?<GPSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GPSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);

        //3.53 GTLSA–Solar Configuration Feedback
        private static readonly Regex _rgxGtLsa = new Regex(@"^\+(RESP|BUFF):GTLSA,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<DeviceName>[^,]*?),(?<EventState1>[^,]*?),(?<EventState2>[^,]*?),(?<Number>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<CSQRSSI>[^,]*?),(?<CSQBER>[^,]*?),(?<LightLevel>[^,]*?),(?<BatteryPercentage>[^,]*?),(?<ModeSelection>[^,]*?),(?<MovementStatus>[^,]*?),(?<Temperature>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$", RegexOptions.Compiled);
        #endregion
    }
}
