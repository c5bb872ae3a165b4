/*
 * Holds the text patterns and code constants used to read Queclink-style ASCII report lines, and
 * adds no methods. Each report line starts with a "+RESP:", "+BUFF:" or "+ACK:" header, continues
 * as comma-separated fields and ends with a "$". PATTERN_COMMON_FIELDS and PATTERN_TAIL_FIELDS
 * pick out the shared leading and trailing fields of any report, while each PATTERN_GTxxx regex
 * anchors a whole line for one report keyword and exposes every field as a named group. The
 * *_FORMAT patterns are templates with a placeholder keyword, the REPORT_* strings are the
 * keywords themselves, and the int constants give the numeric codes for harsh-driving and ignition
 * types.
 */
namespace QuariVan;

using System;


/// <summary>
/// GL500/GL505/GL320/GT300, Quecklink系プロトコル
/// </summary>
public partial class QueclinkProcessor : TMProcessor
{
	/// <summary>
	/// Template for location-style reports, with 21 fields after the keyword, or 22 when the
	/// optional VIN field is present. As written it only matches the literal text __KEYWORD__, so a
	/// report name such as REPORT_GTGEO has to be put in its place before it can match a real line.
	/// Every [^,]*? group captures exactly one field, which may be empty. Because the pattern is
	/// anchored by ^ and \$$, each group must end on a comma or on the final "$", so the lazy
	/// quantifier cannot shorten a field.
	/// </summary>
	public const string PATTERN_GTPOSITION_FORMAT = @"^\+(RESP|BUFF):__KEYWORD__,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<Reserved1>[^,]*?),(?<ReportIDType>[^,]*?),(?<Number>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// GL501M variant of the template above, also filled in by replacing __KEYWORD__. It has no
	/// optional VIN group, puts ExternalPowerVoltage where the other template has Reserved1, and
	/// adds signal, hour-meter, battery, mode, movement and temperature fields. That gives exactly
	/// 26 fields after the keyword, so a line shaped for the 21/22-field template can never match
	/// this one.
	/// </summary>
	public const string PATTERN_GTPOSITION_GL501M_FORMAT = @"^\+(RESP|BUFF):__KEYWORD__,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<DeviceName>[^,]*?),(?<ExternalPowerVoltage>[^,]*?),(?<ReportIDType>[^,]*?),(?<Number>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<CSQRSSI>[^,]*?),(?<CSQBER>[^,]*?),(?<HourMeterCount>[^,]*?),(?<BatteryPercentage>[^,]*?),(?<ModeSelection>[^,]*?),(?<MovementStatus>[^,]*?),(?<Temperature>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// Matches only the leading part of any RESP or BUFF report, because it has no end anchor. It
	/// captures the keyword as ProtocolName along with ProtocolVersion, UniqueID, the optional VIN
	/// and DeviceName. The match stops at the comma after DeviceName, so the rest of the line can
	/// be any layout. The VIN alternative accepts an empty field or a field of 16–17 characters.
	/// When the next field fits either case, it is taken as VIN and DeviceName moves one field to
	/// the right.
	/// </summary>
	public const string PATTERN_COMMON_FIELDS = @"^\+(RESP|BUFF):(?<ProtocolName>[^,]*?),(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),";

	/// <summary>
	/// Captures the last two fields of a line whatever comes before them. The greedy .* runs to the
	/// last comma it can use, so in "...,A,B$" SendTime is "A" and CountNumber is "B". A line needs
	/// at least two commas before the final "$" to match. In .NET, the closing $ anchor also
	/// matches just before a single trailing newline.
	/// </summary>
	public const string PATTERN_TAIL_FIELDS = @".*,(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// Leading part of the heartbeat acknowledgement only. It requires the "+ACK:" header and the
	/// literal GTHBD keyword, then captures ProtocolVersion, UniqueID and DeviceName up to the
	/// comma that follows. It has no VIN slot and no end anchor, so it also matches ACK lines that
	/// carry further fields.
	/// </summary>
	public const string PATTERN_GTHBD_FIELDS = @"^\+(ACK):(?<ProtocolName>GTHBD),(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<DeviceName>[^,]*?),";

	/// <summary>
	/// Same header layout as PATTERN_GTHBD_FIELDS, but ProtocolName accepts any keyword. That makes
	/// it the general leading-field pattern for "+ACK:" lines, in the way PATTERN_COMMON_FIELDS is
	/// for RESP and BUFF lines. Neither leading pattern matches the other's header, because the
	/// text in front of the colon differs.
	/// </summary>
	public const string PATTERN_ACK_FIELDS = @"^\+(ACK):(?<ProtocolName>[^,]*?),(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<DeviceName>[^,]*?),";

	/// <summary>
	/// Report keywords. Each value is the same text as the part of its constant name after REPORT_,
	/// and it matches the keyword that appears right after the colon in a report header and in the
	/// matching PATTERN_ constant.
	/// </summary>
	public const string REPORT_GTTOW = "GTTOW";
	public const string REPORT_GTGEO = "GTGEO";
	public const string REPORT_GTSPD = "GTSPD";
	public const string REPORT_GTRTL = "GTRTL";
	public const string REPORT_GTDOG = "GTDOG";
	public const string REPORT_GTIGL = "GTIGL";
	public const string REPORT_GTVGL = "GTVGL";
	public const string REPORT_GTHBM = "GTHBM";
	public const string REPORT_GTHBD = "GTHBD";
	public const string REPORT_GTBAA = "GTBAA";
	public const string REPORT_GTNMR = "GTNMR";
	/// <summary>
	/// The GTFRI keyword has two full-line patterns below. A line is told apart by its field count,
	/// not by any version field.
	/// </summary>
	public const string REPORT_GTFRI = "GTFRI";
	/// <summary>
	/// GTEPS, GTGES and GTINF each have a full-line pattern below. GTTOW, GTGEO, GTSPD, GTRTL,
	/// GTDOG, GTIGL, GTVGL and GTHBM have none in this class, so they can only be read through the
	/// *_FORMAT templates or the common and tail patterns.
	/// </summary>
	public const string REPORT_GTEPS = "GTEPS";
	public const string REPORT_GTGES = "GTGES";
	public const string REPORT_GTINF = "GTINF";
	public const string REPORT_GTGPS = "GTGPS";
	public const string REPORT_GTALM = "GTALM";
	public const string REPORT_GTALS = "GTALS";
	public const string REPORT_GTCID = "GTCID";
	public const string REPORT_GTCSQ = "GTCSQ";
	public const string REPORT_GTVER = "GTVER";
	public const string REPORT_GTBAT = "GTBAT";
	public const string REPORT_GTTMZ = "GTTMZ";
	public const string REPORT_GTGSV = "GTGSV";
	public const string REPORT_GTATI = "GTATI";
	public const string REPORT_GTPNA = "GTPNA";
	public const string REPORT_GTPFA = "GTPFA";
	public const string REPORT_GTPDP = "GTPDP";
	public const string REPORT_GTMPN = "GTMPN";
	public const string REPORT_GTMPF = "GTMPF";
	public const string REPORT_GTBTC = "GTBTC";
	public const string REPORT_GTSTC = "GTSTC";
	public const string REPORT_GTBPL = "GTBPL";
	public const string REPORT_GTSTR = "GTSTR";
	public const string REPORT_GTSTT = "GTSTT";
	public const string REPORT_GTIGN = "GTIGN";
	public const string REPORT_GTIGF = "GTIGF";
	public const string REPORT_GTVGN = "GTVGN";
	public const string REPORT_GTVGF = "GTVGF";
	public const string REPORT_GTIDN = "GTIDN";
	public const string REPORT_GTSTP = "GTSTP";
	public const string REPORT_GTLSP = "GTLSP";
	public const string REPORT_GTIDF = "GTIDF";
	public const string REPORT_GTGSM = "GTGSM";
	public const string REPORT_GTCRA = "GTCRA";
	public const string REPORT_GTASC = "GTASC";
	public const string REPORT_GTGSS = "GTGSS";
	public const string REPORT_GTRMD = "GTRMD";
	public const string REPORT_GTUPC = "GTUPC";
	public const string REPORT_GTEUC = "GTEUC";
	public const string REPORT_GTCRD = "GTCRD";
	public const string REPORT_GTOBD = "GTOBD";
	public const string REPORT_GTOPN = "GTOPN";
	public const string REPORT_GTOPF = "GTOPF";
	public const string REPORT_GTJES = "GTJES";
	public const string REPORT_GTOER = "GTOER";
	public const string REPORT_GTOSM = "GTOSM";
	/// <summary>
	/// GTLSA is matched only by the GL501M layout below, which has no VIN slot.
	/// </summary>
	public const string REPORT_GTLSA = "GTLSA";

	/// <summary>
	/// Full GTFRI line with 29 fields after the keyword, or 30 when the VIN field is present. It is
	/// anchored at both ends, so the field count must be exact. With 26 fields, as a GV50M device
	/// sends, this pattern fails and PATTERN_GTFRI_GV50M below can match instead. The optional VIN
	/// group does not make it ambiguous. If the engine wrongly takes a 16–17 character DeviceName
	/// as VIN, the count then fails at \$$, the engine backtracks and the group is skipped.
	/// </summary>
	public const string PATTERN_GTFRI = @"^\+(RESP|BUFF):GTFRI,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<ExternalPowerVoltage>[^,]*?),(?<ReportIDType>[^,]*?),(?<Number>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<Mileage>[^,]*?),(?<HourMeterCount>[^,]*?),(?<Reserved3>[^,]*?),(?<Reserved4>[^,]*?),(?<Reserved5>[^,]*?),(?<DeviceStatus>[^,]*?),(?<EngineRPM>[^,]*?),(?<FuelConsumption>[^,]*?),(?<FuelLevelInput>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// GV50M layout of GTFRI. It has no VIN slot and exactly 26 fields, with BatteryPercentage and
	/// Temperature in place of the reserved and engine fields of the 29/30-field pattern. The two
	/// patterns never match the same line, because their field counts never overlap.
	/// </summary>
	public const string PATTERN_GTFRI_GV50M = @"^\+(RESP|BUFF):GTFRI,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<DeviceName>[^,]*?),(?<ExternalPowerVoltage>[^,]*?),(?<ReportIDType>[^,]*?),(?<Number>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<Mileage>[^,]*?),(?<HourMeterCount>[^,]*?),(?<BatteryPercentage>[^,]*?),(?<DeviceStatus>[^,]*?),(?<Reserved3>[^,]*?),(?<Temperature>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// Same 21/22-field layout as PATTERN_GTPOSITION_FORMAT, but the keyword is fixed to GTEPS and
	/// the fifth field is named ExternalPowerVoltage rather than Reserved1.
	/// </summary>
	public const string PATTERN_GTEPS = @"^\+(RESP|BUFF):GTEPS,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<ExternalPowerVoltage>[^,]*?),(?<ReportIDType>[^,]*?),(?<Number>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// GTGES puts TriggerMode, Radius and CheckInterval between ReportIDType and Number. That
	/// shifts every later field three places to the right compared with the position template, so
	/// the template cannot be used for this report.
	/// </summary>
	public const string PATTERN_GTGES = @"^\+(RESP|BUFF):GTGES,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<Reserved>[^,]*?),(?<ReportIDType>[^,]*?),(?<TriggerMode>[^,]*?),(?<Radius>[^,]*?),(?<CheckInterval>[^,]*?),(?<Number>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// Status-information report with no position fields. It carries SIM, signal, power, battery,
	/// last-fix time and time-zone fields, and five consecutive reserved fields before
	/// TimeZoneOffset, all of which must be present, even if empty, for the fixed count to match.
	/// </summary>
	public const string PATTERN_GTINF = @"^\+(RESP|BUFF):GTINF,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<MotionStatus>[^,]*?),(?<ICCID>[^,]*?),(?<CSQRSSI>[^,]*?),(?<CSQBER>[^,]*?),(?<ExternalPowerSupply>[^,]*?),(?<ExternalPowerVoltage>[^,]*?),(?<Reserved1>[^,]*?),(?<BackupBatteryVoltage>[^,]*?),(?<Charging>[^,]*?),(?<LEDOn>[^,]*?),(?<Reserved2>[^,]*?),(?<Reserved3>[^,]*?),(?<LastFixUTCTime>[^,]*?),(?<Reserved4>[^,]*?),(?<Reserved5>[^,]*?),(?<Reserved6>[^,]*?),(?<Reserved7>[^,]*?),(?<Reserved8>[^,]*?),(?<TimeZoneOffset>[^,]*?),(?<DaylightSaving>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// GTGPS reports antenna and fix-time settings without coordinates. It has 12 fields after the
	/// keyword, or 13 with VIN.
	/// </summary>
	public const string PATTERN_GTGPS = @"^\+(RESP|BUFF):GTGPS,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<Reserved1>[^,]*?),(?<Reserved2>[^,]*?),(?<Reserved3>[^,]*?),(?<ReportCompositionMask>[^,]*?),(?<CurrentGNSSAntenna>[^,]*?),(?<Reserved4>[^,]*?),(?<LastFixUTCTime>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// Configuration dump that can be split over packets. TotalPackets and CurrentPacket are
	/// captured as strings, so reassembling the packets is up to whatever reads the groups.
	/// </summary>
	public const string PATTERN_GTALM = @"^\+(RESP|BUFF):GTALM,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<TotalPackets>[^,]*?),(?<CurrentPacket>[^,]*?),(?<Configurations>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// Mirrors a GTALS configuration reply field by field, with SubATCommand first, and includes
	/// seven reserved fields that must all be present, even if empty.
	/// </summary>
	public const string PATTERN_GTALS = @"^\+(RESP|BUFF):GTALS,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<SubATCommand>[^,]*?),(?<Mode>[^,]*?),(?<DiscardNoFix>[^,]*?),(?<Reserved1>[^,]*?),(?<PeriodEnable>[^,]*?),(?<StartTime>[^,]*?),(?<EndTime>[^,]*?),(?<Reserved2>[^,]*?),(?<SendInterval>[^,]*?),(?<Distance>[^,]*?),(?<Mileage>[^,]*?),(?<Reserved3>[^,]*?),(?<CornerReport>[^,]*?),(?<IGFReportInterval>[^,]*?),(?<Reserved4>[^,]*?),(?<Reserved5>[^,]*?),(?<Reserved6>[^,]*?),(?<Reserved7>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// The shortest content reports, starting here, carry only one to three data fields between
	/// DeviceName and SendTime. Each still requires both trailing fields and the final "$".
	/// </summary>
	public const string PATTERN_GTCID = @"^\+(RESP|BUFF):GTCID,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<ICCID>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	public const string PATTERN_GTCSQ = @"^\+(RESP|BUFF):GTCSQ,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<CSQRSSI>[^,]*?),(?<CSQBER>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	public const string PATTERN_GTVER = @"^\+(RESP|BUFF):GTVER,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<DeviceType>[^,]*?),(?<SoftwareVersion>[^,]*?),(?<HardwareVersion>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	public const string PATTERN_GTBAT = @"^\+(RESP|BUFF):GTBAT,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<ExternalPowerSupply>[^,]*?),(?<ExternalPowerVoltage>[^,]*?),(?<Reserved1>[^,]*?),(?<BackupBatteryVoltage>[^,]*?),(?<Charging>[^,]*?),(?<LEDOn>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// TimeZoneOffset and DaylightSaving are captured as the raw field text, with no sign or range
	/// check in the pattern.
	/// </summary>
	public const string PATTERN_GTTMZ = @"^\+(RESP|BUFF):GTTMZ,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<TimeZoneOffset>[^,]*?),(?<DaylightSaving>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// SVIDPwer uses .* instead of [^,]*?, so it can take a variable number of comma-separated
	/// satellite entries. The anchored tail always claims the last two fields, and everything
	/// between SVCount and those two fields lands in SVIDPwer, commas included.
	/// </summary>
	public const string PATTERN_GTGSV = @"^\+(RESP|BUFF):GTGSV,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<SVCount>[^,]*?),(?<SVIDPwer>.*),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// ATIMask, FirmwareVersion, ModemFirmwareVersion and HardwareVersion are written .*, so each
	/// of them may contain commas. When the line has more fields than groups, the greedy engine
	/// first tries the earliest .* group at its longest, so the extra fields collect there and the
	/// later .* groups take the shortest text that still lets the rest match.
	/// </summary>
	public const string PATTERN_GTATI = @"^\+(RESP|BUFF):GTATI,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<DeviceType>[^,]*?),(?<ATIMask>.*),(?<FirmwareVersion>.*),(?<MCUFirmwareVersion>[^,]*?),(?<OBDFirmwareVersion>[^,]*?),(?<ModemFirmwareVersion>.*),(?<HardwareVersion>.*),(?<ModemHardwareVersion>[^,]*?),(?<SensorID>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// GTPNA, GTPFA and GTPDP share one layout, with no data between DeviceName and SendTime. For
	/// example, "+RESP:GTPNA,v,id,dev,t,c$" has 5 fields: the VIN attempt on "dev" leaves too few
	/// fields, so it is dropped and DeviceName is "dev".
	/// </summary>
	public const string PATTERN_GTPNA = @"^\+(RESP|BUFF):GTPNA,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	public const string PATTERN_GTPFA = @"^\+(RESP|BUFF):GTPFA,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	public const string PATTERN_GTPDP = @"^\+(RESP|BUFF):GTPDP,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// GTMPN, GTMPF and GTBTC below use an identical layout that starts directly with GNSSAccuracy,
	/// followed by the usual position block and one reserved field. Only the keyword tells them
	/// apart.
	/// </summary>
	public const string PATTERN_GTMPN = @"^\+(RESP|BUFF):GTMPN,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	public const string PATTERN_GTMPF = @"^\+(RESP|BUFF):GTMPF,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	public const string PATTERN_GTBTC = @"^\+(RESP|BUFF):GTBTC,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// GTSTC inserts one reserved field before the position block, so it has one more field than
	/// the GTMPN layout.
	/// </summary>
	public const string PATTERN_GTSTC = @"^\+(RESP|BUFF):GTSTC,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<Reserved1>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// First of two GTBPL layouts, with 18 fields after the keyword (19 with VIN).
	/// BackupBatteryVoltage sits right after DeviceName.
	/// </summary>
	public const string PATTERN_GTBPL = @"^\+(RESP|BUFF):GTBPL,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<BackupBatteryVoltage>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// Second GTBPL layout, with 26 fields (27 with VIN), starting with two event-state fields and
	/// ending with signal, battery, mode, movement and temperature values. Since 18/19 and 26/27
	/// never overlap, a GTBPL line can match at most one of the two patterns. The temperature group
	/// is named Temperatur here, so code reading it by name has to use that spelling.
	/// </summary>
	public const string PATTERN_GTBPL2 = @"^\+(RESP|BUFF):GTBPL,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<EventState1>[^,]*?),(?<EventState2>[^,]*?),(?<Number>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<CSQRSSI>[^,]*?),(?<CSQBER>[^,]*?),(?<Reserved>[^,]*?),(?<BatteryPercentage>[^,]*?),(?<ModeSelection>[^,]*?),(?<MovementStatus>[^,]*?),(?<Temperatur>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// The MotionStatus field comes before the position block, unlike GTIDF, where it is followed
	/// by an idling duration.
	/// </summary>
	public const string PATTERN_GTSTT = @"^\+(RESP|BUFF):GTSTT,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<MotionStatus>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// GTIGN and GTIGF are mirror images. Each carries the duration of the opposite ignition state
	/// first, then position, HourMeterCount and Mileage in that order.
	/// </summary>
	public const string PATTERN_GTIGN = @"^\+(RESP|BUFF):GTIGN,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<DurationOfIgnitionOff>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<HourMeterCount>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	public const string PATTERN_GTIGF = @"^\+(RESP|BUFF):GTIGF,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<DurationOfIgnitionOn>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<HourMeterCount>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// GTVGN and GTVGF add a ReportType field before the duration, so they have one more field than
	/// the GTIGN and GTIGF layouts.
	/// </summary>
	public const string PATTERN_GTVGN = @"^\+(RESP|BUFF):GTVGN,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<ReportType>[^,]*?),(?<DurationOfIgnitionOff>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<HourMeterCount>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	public const string PATTERN_GTVGF = @"^\+(RESP|BUFF):GTVGF,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<ReportType>[^,]*?),(?<DurationOfIgnitionOn>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<HourMeterCount>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// The text is the same as PATTERN_GTVGN, so both accept exactly the same lines and yield the
	/// same groups. The same holds for PATTERN_GV50M_GTVGF and PATTERN_GTVGF.
	/// </summary>
	public const string PATTERN_GV50M_GTVGN = @"^\+(RESP|BUFF):GTVGN,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<ReportType>[^,]*?),(?<DurationOfIgnitionOff>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<HourMeterCount>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	public const string PATTERN_GV50M_GTVGF = @"^\+(RESP|BUFF):GTVGF,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<ReportType>[^,]*?),(?<DurationOfIgnitionOn>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<HourMeterCount>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// GTIDN, GTSTR, GTSTP and GTLSP below share one layout: two reserved fields, the position
	/// block, one reserved field and Mileage. Only the keyword differs, so they are 20 fields, or
	/// 21 with VIN.
	/// </summary>
	public const string PATTERN_GTIDN = @"^\+(RESP|BUFF):GTIDN,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<Reserved1>[^,]*?),(?<Reserved2>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved3>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	public const string PATTERN_GTSTR = @"^\+(RESP|BUFF):GTSTR,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<Reserved1>[^,]*?),(?<Reserved2>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved3>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	public const string PATTERN_GTSTP = @"^\+(RESP|BUFF):GTSTP,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<Reserved1>[^,]*?),(?<Reserved2>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved3>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	public const string PATTERN_GTLSP = @"^\+(RESP|BUFF):GTLSP,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<Reserved1>[^,]*?),(?<Reserved2>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved3>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// GTIDF replaces the two leading reserved fields of the GTIDN layout with MotionStatus and
	/// DurationOfIdlingStatus, so its field count is the same.
	/// </summary>
	public const string PATTERN_GTIDF = @"^\+(RESP|BUFF):GTIDF,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<MotionStatus>[^,]*?),(?<DurationOfIdlingStatus>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// Holds six numbered sets of cell fields (MCC1–MCC6 and so on) followed by one unnumbered set
	/// that uses the same group names as the other reports' cell fields. The fifth set's trailing
	/// group is named Reserver5, so code reading it by name must use that spelling.
	/// </summary>
	public const string PATTERN_GTGSM = @"^\+(RESP|BUFF):GTGSM,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<FixType>[^,]*?),(?<MCC1>[^,]*?),(?<MNC1>[^,]*?),(?<LAC1>[^,]*?),(?<CellID1>[^,]*?),(?<RXLevel1>[^,]*?),(?<Reserved1>[^,]*?),(?<MCC2>[^,]*?),(?<MNC2>[^,]*?),(?<LAC2>[^,]*?),(?<CellID2>[^,]*?),(?<RXLevel2>[^,]*?),(?<Reserved2>[^,]*?),(?<MCC3>[^,]*?),(?<MNC3>[^,]*?),(?<LAC3>[^,]*?),(?<CellID3>[^,]*?),(?<RXLevel3>[^,]*?),(?<Reserved3>[^,]*?),(?<MCC4>[^,]*?),(?<MNC4>[^,]*?),(?<LAC4>[^,]*?),(?<CellID4>[^,]*?),(?<RXLevel4>[^,]*?),(?<Reserved4>[^,]*?),(?<MCC5>[^,]*?),(?<MNC5>[^,]*?),(?<LAC5>[^,]*?),(?<CellID5>[^,]*?),(?<RXLevel5>[^,]*?),(?<Reserver5>[^,]*?),(?<MCC6>[^,]*?),(?<MNC6>[^,]*?),(?<LAC6>[^,]*?),(?<CellID6>[^,]*?),(?<RXLevel6>[^,]*?),(?<Reserved6>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<RXLevel>[^,]*?),(?<Reserved7>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// Crash report. CrashCounter comes before the standard position block and matches the
	/// CrashCounter field in PATTERN_GTCRD.
	/// </summary>
	public const string PATTERN_GTCRA = @"^\+(RESP|BUFF):GTCRA,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<CrashCounter>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// Carries three axis triples before the position block and names the direction field Heading
	/// rather than Azimuth, so code reading Azimuth gets no value from this pattern.
	/// </summary>
	public const string PATTERN_GTASC = @"^\+(RESP|BUFF):GTASC,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<X_Forward>[^,]*?),(?<Y_Forward>[^,]*?),(?<Z_Forward>[^,]*?),(?<X_Side>[^,]*?),(?<Y_Side>[^,]*?),(?<Z_Side>[^,]*?),(?<X_Vertical>[^,]*?),(?<Y_Vertical>[^,]*?),(?<Z_Vertical>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Heading>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	public const string PATTERN_GTGSS = @"^\+(RESP|BUFF):GTGSS,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<GNSSSignal>[^,]*?),(?<SatelliteNumber>[^,]*?),(?<MotionStatus>[^,]*?),(?<Reserved1>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// RoamingState is the only extra field before the position block.
	/// </summary>
	public const string PATTERN_GTRMD = @"^\+(RESP|BUFF):GTRMD,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<RoamingState>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// GTUPC and GTEUC are result reports with CommandID, Result and DownloadURL. GTEUC also adds
	/// an IdentifierNumber and four reserved fields. DownloadURL uses [^,]*?, so a URL that
	/// contains a comma cannot match.
	/// </summary>
	public const string PATTERN_GTUPC = @"^\+(RESP|BUFF):GTUPC,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<CommandID>[^,]*?),(?<Result>[^,]*?),(?<DownloadURL>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	public const string PATTERN_GTEUC = @"^\+(RESP|BUFF):GTEUC,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<CommandID>[^,]*?),(?<Result>[^,]*?),(?<DownloadURL>[^,]*?),(?<IdentifierNumber>[^,]*?),(?<Reserved1>[^,]*?),(?<Reserved2>[^,]*?),(?<Reserved3>[^,]*?),(?<Reserved4>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// Frame of crash data. Data is .*, so it can hold any number of comma-separated values, and
	/// the anchored tail always keeps the last two fields for SendTime and CountNumber.
	/// </summary>
	public const string PATTERN_GTCRD = @"^\+(RESP|BUFF):GTCRD,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<CrashCounter>[^,]*?),(?<DataType>[^,]*?),(?<TotalFrame>[^,]*?),(?<FrameNumber>[^,]*?),(?<Data>.*),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// The OBD-family patterns from here on have a required VIN field, which may be empty but must
	/// be present, instead of the optional 16–17 character group. They also capture a second VIN2
	/// field later in the line. Several groups use .*, so extra commas are taken by the earliest .*
	/// group that the rest of the pattern allows, starting with OBDPowerVoltage.
	/// </summary>
	public const string PATTERN_GTOBD = @"^\+(RESP|BUFF):GTOBD,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<VIN>[^,]*?),(?<DeviceName>[^,]*?),(?<ReportType>[^,]*?),(?<ReportMask>[^,]*?),(?<VIN2>[^,]*?),(?<OBDConnection>[^,]*?),(?<OBDPowerVoltage>.*),(?<SupportedPIDs>[^,]*?),(?<EngineRPM>.*),(?<VehicleSpeed>.*),(?<EngineTemperature>[^,]*?),(?<FuelConsumption>.*),(?<DTCsClearedDistance>.*),(?<MILActivatedDistance>[^,]*?),(?<MILStatus>.*),(?<NumberOfDTCs>.*),(?<DiagnosticTroubleCodes>[^,]*?),(?<ThrottlePosition>.*),(?<EngineLoad>.*),(?<FuelLevelInput>[^,]*?),(?<OBDProtocol>.*),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// Extends PATTERN_GTOBD with a full position block, cell fields, Reserved and Mileage after
	/// OBDProtocol. Many groups here are .*, so the split of an over-long line depends on
	/// backtracking rather than on a fixed field count.
	/// </summary>
	public const string PATTERN_GTOBD_38_WITH_LOC = @"^\+(RESP|BUFF):GTOBD,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<VIN>[^,]*?),(?<DeviceName>[^,]*?),(?<ReportType>[^,]*?),(?<ReportMask>[^,]*?),(?<VIN2>[^,]*?),(?<OBDConnection>[^,]*?),(?<OBDPowerVoltage>.*),(?<SupportedPIDs>[^,]*?),(?<EngineRPM>.*),(?<VehicleSpeed>.*),(?<EngineTemperature>[^,]*?),(?<FuelConsumption>.*),(?<DTCsClearedDistance>.*),(?<MILActivatedDistance>[^,]*?),(?<MILStatus>.*),(?<NumberOfDTCs>.*),(?<DiagnosticTroubleCodes>[^,]*?),(?<ThrottlePosition>.*),(?<EngineLoad>.*),(?<FuelLevelInput>[^,]*?),(?<OBDProtocol>.*),(?<GNSSAccuracy>[^,]*?),(?<Speed>.*),(?<Azimuth>.*),(?<Altitude>[^,]*?),(?<Longitude>.*),(?<Latitude>.*),(?<GNSSUTCTime>[^,]*?),(?<MCC>.*),(?<MNC>.*),(?<LAC>[^,]*?),(?<CellID>.*),(?<Reserved>.*),(?<Mileage>.*),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// Adds the cell fields, a reserved field and Mileage after OBDProtocol, but no GNSS position
	/// fields.
	/// </summary>
	public const string PATTERN_GTOBD_30_WITH_MCC = @"^\+(RESP|BUFF):GTOBD,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<VIN>[^,]*?),(?<DeviceName>[^,]*?),(?<ReportType>[^,]*?),(?<ReportMask>[^,]*?),(?<VIN2>[^,]*?),(?<OBDConnection>[^,]*?),(?<OBDPowerVoltage>.*),(?<SupportedPIDs>[^,]*?),(?<EngineRPM>.*),(?<VehicleSpeed>.*),(?<EngineTemperature>[^,]*?),(?<FuelConsumption>.*),(?<DTCsClearedDistance>.*),(?<MILActivatedDistance>[^,]*?),(?<MILStatus>.*),(?<NumberOfDTCs>.*),(?<DiagnosticTroubleCodes>[^,]*?),(?<ThrottlePosition>.*),(?<EngineLoad>.*),(?<FuelLevelInput>[^,]*?),(?<OBDProtocol>.*),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<Mileage>[^,]*?)(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// GTOPN and GTOPF share one layout: a required VIN field, the position block and one reserved
	/// field.
	/// </summary>
	public const string PATTERN_GTOPN = @"^\+(RESP|BUFF):GTOPN,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<VIN>[^,]*?),(?<DeviceName>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	public const string PATTERN_GTOPF = @"^\+(RESP|BUFF):GTOPF,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<VIN>[^,]*?),(?<DeviceName>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// Journey summary that carries consumption, RPM, throttle and engine-load maxima and averages,
	/// plus TripMileage, before the position block.
	/// </summary>
	public const string PATTERN_GTJES = @"^\+(RESP|BUFF):GTJES,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<VIN>[^,]*?),(?<DeviceName>[^,]*?),(?<JESMask>[^,]*?),(?<JourneyConsumption>[^,]*?),(?<MaxRPM>[^,]*?),(?<AverageRPM>[^,]*?),(?<MaxThrottlePosition>[^,]*?),(?<AverageThrottlePosition>[^,]*?),(?<MaxEngineLoad>[^,]*?),(?<AverageEngineLoad>[^,]*?),(?<TripMileage>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// Code and OBDProtocol are captured before a reserved field and the position block.
	/// </summary>
	public const string PATTERN_GTOER = @"^\+(RESP|BUFF):GTOER,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<VIN>[^,]*?),(?<DeviceName>[^,]*?),(?<Code>[^,]*?),(?<OBDProtocol>[^,]*?),(?<Reserved>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// All groups here use [^,]*?, unlike PATTERN_GTOBD, so this pattern needs an exact field
	/// count. There is no FuelConsumption field between EngineTemperature and DTCsClearedDistance.
	/// </summary>
	public const string PATTERN_GTOSM = @"^\+(RESP|BUFF):GTOSM,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<VIN>[^,]*?),(?<DeviceName>[^,]*?),(?<RecordID>[^,]*?),(?<RecordType>[^,]*?),(?<ReportMask>[^,]*?),(?<VIN2>[^,]*?),(?<OBDConnection>[^,]*?),(?<OBDPowerVoltage>[^,]*?),(?<SupportedPIDs>[^,]*?),(?<EngineRPM>[^,]*?),(?<VehicleSpeed>[^,]*?),(?<EngineTemperature>[^,]*?),(?<DTCsClearedDistance>[^,]*?),(?<MILActivatedDistance>[^,]*?),(?<MILStatus>[^,]*?),(?<NumberOfDTCs>[^,]*?),(?<DiagnosticTroubleCodes>[^,]*?),(?<ThrottlePosition>[^,]*?),(?<EngineLoad>[^,]*?),(?<FuelLevelInput>[^,]*?),(?<OBDProtocol>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved1>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// Full heartbeat acknowledgement. It has exactly five fields after the keyword and no VIN
	/// slot, and it uses the "+ACK:" header, so RESP and BUFF lines never match it.
	/// </summary>
	public const string PATTERN_GTHBD = @"^\+(ACK):GTHBD,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<DeviceName>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// Accessory alarm report with no VIN slot. The fix fields are named GPSAccuracy and GPSUTCTime
	/// rather than the GNSSAccuracy and GNSSUTCTime used elsewhere, so code reading those groups by
	/// name needs these spellings.
	/// </summary>
	public const string PATTERN_GTBAA = @"^\+(RESP|BUFF):GTBAA,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<DeviceName>[^,]*?),(?<Index>[^,]*?),(?<AccessoryType>[^,]*?),(?<AccessoryModel>[^,]*?),(?<AlarmType>[^,]*?),(?<AppendMask>[^,]*?),(?<AccessoryName>[^,]*?),(?<AccessoryMAC>[^,]*?),(?<AccessoryConnectionStatus>[^,]*?),(?<AccessoryVoltage>[^,]*?),(?<AccessoryTemperature>[^,]*?),(?<AccessoryHumidity>[^,]*?),(?<GPSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GPSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	// GL501M
	public const string PATTERN_GTLSA_GL501M_FORMAT = @"^\+(RESP|BUFF):GTLSA,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<DeviceName>[^,]*?),(?<EventState1>[^,]*?),(?<EventState2>[^,]*?),(?<Number>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<CSQRSSI>[^,]*?),(?<CSQBER>[^,]*?),(?<LightLevel>[^,]*?),(?<BatteryPercentage>[^,]*?),(?<ModeSelection>[^,]*?),(?<MovementStatus>[^,]*?),(?<Temperature>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

	/// <summary>
	/// Six distinct harsh-driving type codes, numbered 0 to 5, with the combined
	/// braking-and-cornering and acceleration-and-cornering cases as separate values. Any other
	/// number falls outside this set.
	/// </summary>
	public const int GTHBM_TYPE_HARSH_BRAKING = 0;
	public const int GTHBM_TYPE_HARSH_ACCELERATION = 1;
	public const int GTHBM_TYPE_HARSH_CORNERING = 2;
	public const int GTHBM_TYPE_HARSH_BRAKING_AND_CORNERING = 3;
	public const int GTHBM_TYPE_HARSH_ACCELERATION_AND_CORNERING = 4;
	public const int GTHBM_TYPE_HARSH_UNKNOWN = 5;

	/// <summary>
	/// Two-value ignition state, where 0 is off and 1 is on.
	/// </summary>
	public const int IGNITION_TYPE_OFF = 0;
	public const int IGNITION_TYPE_ON = 1;
}
