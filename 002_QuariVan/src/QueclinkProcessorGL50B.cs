/*
 * Parses ASCII Queclink GL50B messages into a QueclinkProcessedData record using regular
 * expressions. The shared singleton receives data through Process, which passes only
 * QueclinkReceivedData on to processGl50B. processHeaderFields first fills the protocol name,
 * version, device id and name, plus the send time and count number for +RESP/+BUFF messages, and
 * the message is rejected with null when that step fails. The protocol name then picks one of five
 * report handlers. Each handler matches its own full-message pattern and hands the match to
 * processCommonFields, which builds a dynamic ExpandoObject stored as ContentObject. IsGl50B is a
 * separate static test that needs no instance.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace QuariVan
{
    public class QueclinkProcessorGL50B : TMProcessor
    {
        /// <summary>
        /// Skips everything up to the first colon and three comma-separated fields, then requires
        /// the fourth field to be GL50B. For "+RESP:GTCTN,0210A0,XXXXXXXXXXXXXXX,GL50B," those
        /// skipped fields are GTCTN, 0210A0 and the unique ID. Only the start of the message is
        /// checked.
        /// </summary>
        public const string PATTERN_GL50B = @"^[^:]*?:[^,]*?,[^,]*?,[^,]*?,(?<DeviceName>GL50B),";
        /// <summary>
        /// Accepts only the +RESP or +BUFF prefix. The first field after the colon becomes
        /// ProtocolName, which later decides the report handler.
        /// </summary>
        public const string PATTERN_COMMON_FIELDS = @"^\+(RESP|BUFF):(?<ProtocolName>[^,]*?),(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<DeviceName>[^,]*?),";
        /// <summary>
        /// Heartbeat acknowledgements use the +ACK prefix and the fixed name GTHBD, so they are
        /// matched separately from the RESP/BUFF header.
        /// </summary>
        public const string PATTERN_GTHBD_FIELDS = @"^\+(ACK):(?<ProtocolName>GTHBD),(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<DeviceName>[^,]*?),";
        /// <summary>
        /// The greedy .* pushes the match to the last two comma fields. SendTime and CountNumber
        /// are therefore the final two values before a closing '$' at the end of the text, however
        /// many fields come before them.
        /// </summary>
        public const string PATTERN_TAIL_FIELDS = @".*,(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

        public const string REPORT_GTCTN = "GTCTN"; // 命令响应
        /// <summary>
        /// Substituting the name yields a full-message pattern that starts with
        /// ^\+(RESP|BUFF):GTCTN, and the other four report patterns differ only in this keyword.
        /// PATTERN_GTPOSITION_FORMAT is a const, so it is available here even though it is declared
        /// further down.
        /// </summary>
        public static readonly string PATTERN_GTCTN = PATTERN_GTPOSITION_FORMAT.Replace(@"__KEYWORD__", REPORT_GTCTN);

        public const string REPORT_GTRTL = "GTRTL"; // 即時定位資訊上傳(短包)
        public static readonly string PATTERN_GTRTL = PATTERN_GTPOSITION_FORMAT.Replace(@"__KEYWORD__", REPORT_GTRTL);
        public const string REPORT_GTSTR = "GTSTR"; // 狀態切換事件上傳
        public static readonly string PATTERN_GTSTR = PATTERN_GTPOSITION_FORMAT.Replace(@"__KEYWORD__", REPORT_GTSTR);

        public const string REPORT_GTDOG = "GTDOG"; // 看门狗事件上报
        public static readonly string PATTERN_GTDOG = PATTERN_GTPOSITION_FORMAT.Replace(@"__KEYWORD__", REPORT_GTDOG);

        public const string REPORT_GTNMR = "GTNMR"; // 即時定位資訊上傳(短包無CELLID)
        public static readonly string PATTERN_GTNMR = PATTERN_GTPOSITION_FORMAT.Replace(@"__KEYWORD__", REPORT_GTNMR);

        /// <summary>
        /// Static field initializers run in textual order, so these Regex fields must stay below
        /// the PATTERN_ strings built with Replace. Moved above them, they would be constructed
        /// from a null pattern.
        /// </summary>
        private static readonly Regex _rgxCommonFields = new Regex(PATTERN_COMMON_FIELDS, RegexOptions.Compiled);
        private static readonly Regex _rgxGtHbdFields = new Regex(PATTERN_GTHBD_FIELDS, RegexOptions.Compiled);
        private static readonly Regex _rgxTailFields = new Regex(PATTERN_TAIL_FIELDS, RegexOptions.Compiled);
        /// <summary>
        /// Only this check ignores case, so a device field of gl50b passes IsGl50B while the
        /// parsing patterns stay case-sensitive.
        /// </summary>
        private static readonly Regex _rgxIsGl50b = new Regex(PATTERN_GL50B, RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex _rgxGtCtn = new Regex(PATTERN_GTCTN, RegexOptions.Compiled);
        private static readonly Regex _rgxGtRtl = new Regex(PATTERN_GTRTL, RegexOptions.Compiled);
        private static readonly Regex _rgxGtStr = new Regex(PATTERN_GTSTR, RegexOptions.Compiled);
        private static readonly Regex _rgxGtDog = new Regex(PATTERN_GTDOG, RegexOptions.Compiled);
        private static readonly Regex _rgxGtNmr = new Regex(PATTERN_GTNMR, RegexOptions.Compiled);

        /// <summary>
        /// Converts the whole message to ASCII but tests only its header; nothing after the device
        /// name is parsed or checked.
        /// </summary>
        public static bool IsGl50B(QueclinkReceivedData data)
        {
            string d = data.ToASCII();
            var m = _rgxIsGl50b.Match(d);
            return m.Success;
        }

        #region Singleton instance

        /// <summary>
        /// Created lazily by Instance. The class has no instance fields, so one instance serves
        /// every message.
        /// </summary>
        private static QueclinkProcessorGL50B? _instance;
        private static object _instanceLock = new object();
        private QueclinkProcessorGL50B()
        {

        }
        public static QueclinkProcessorGL50B Instance
        {
            get
            {
                // Taking the lock on every read prevents two threads that ask at the same moment
                // from each creating an instance.
                lock (_instanceLock)
                {
                    if (_instance == null)
                    {
                        _instance = new QueclinkProcessorGL50B();
                    }
                }
                return _instance!;
            }
        }

        #endregion

        /// <summary>
        /// Any other TMClientReceivedData subtype yields null rather than an exception.
        /// </summary>
        public override ProcessedData? Process(TMClientReceivedData data)
        {
            if (data is QueclinkReceivedData)
            {
                QueclinkReceivedData d = (QueclinkReceivedData)data;
                return processGl50B(d);
            }
            return null;
        }

        /// <summary>
        /// Callable directly, without the type check in Process. Returns null only when
        /// processHeaderFields rejects the message.
        /// </summary>
        public QueclinkProcessedData? processGl50B(QueclinkReceivedData data)
        {
            string tmp = data.ToASCII();

            QueclinkProcessedData dest = new QueclinkProcessedData();

            // A false result means the header or the tail failed to match. dest may already hold
            // partial header values, but it is discarded.
            bool has1 = this.processHeaderFields(data, dest);
            if (!has1)
            {
                return null;
            }

            switch (dest.ProtocolName)
            {
                case REPORT_GTCTN:
                    this.processGTCTN(data, dest);
                    return dest;
                case REPORT_GTRTL:
                    this.processGTRTL(data, dest);
                    return dest;
                case REPORT_GTSTR:
                    this.processGTSTR(data, dest);
                    return dest;
                case REPORT_GTDOG:
                    this.processGTDOG(data, dest);
                    return dest;
                case REPORT_GTNMR:
                    this.processGTNMR(data, dest);
                    return dest;
                // Unrecognised names, including GTHBD heartbeats, return with only the header
                // fields set and ContentObject left untouched.
                default:
                    return dest;
            }
        }

        /// <summary>
        /// Returns true when the text is a GTHBD acknowledgement, or when it has both a RESP/BUFF
        /// header and a '$'-terminated tail. The fields of whichever patterns match are copied into
        /// dest.
        /// </summary>
        internal bool processHeaderFields(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            string tmp = data.ToASCII();

            // Tried first because the common pattern does not accept the +ACK prefix.
            Match mGtHbdFields = _rgxGtHbdFields.Match(tmp);
            if (mGtHbdFields.Success)
            {
                dest.ProtocolName = mGtHbdFields.Groups["ProtocolName"].ToString();
                dest.ProtocolVersion = mGtHbdFields.Groups["ProtocolVersion"].ToString();
                dest.DeviceId = mGtHbdFields.Groups["UniqueID"].ToString();
                dest.DeviceName = mGtHbdFields.Groups["DeviceName"].ToString();
                // Returns before the tail regex runs, so SendTimeHex and CountNumberHex stay unset
                // for heartbeats.
                return mGtHbdFields.Success;
            }

            Match mCommonFields = _rgxCommonFields.Match(tmp);
            if (mCommonFields.Success)
            {
                dest.ProtocolName = mCommonFields.Groups["ProtocolName"].ToString();
                dest.ProtocolVersion = mCommonFields.Groups["ProtocolVersion"].ToString();
                dest.DeviceId = mCommonFields.Groups["UniqueID"].ToString();
                dest.DeviceName = mCommonFields.Groups["DeviceName"].ToString();
            }

            // Runs even when the header failed, but its result only counts together with the
            // header match below.
            Match mTailFields = _rgxTailFields.Match(tmp);
            if (mTailFields.Success)
            {
                dest.SendTimeHex = mTailFields.Groups["SendTime"].ToString();
                dest.CountNumberHex = mTailFields.Groups["CountNumber"].ToString();
            }

            // Both must match, so a RESP/BUFF header without a trailing '$' field pair makes the
            // whole message rejected.
            return mCommonFields.Success && 
                mTailFields.Success;
        }


        // GTCTN：定位數據響應
        // +RESP:GTCTN,0210A0,XXXXXXXXXXXXXXX,GL50B,0,10,1,0,100,4,193,0.00,0,-95.427812,34.242567,20181106105005,0272,0001,ABCD,3952,2,,0,3,,,2,20181106185006,FFF6$
        //                字段                                                  解释
        //                协议类型                                                +RESP
        //                类型名称                                                GTCTN
        //                协议版本号                                              0210A0
        //                设备的独特的 ID                                      XXXXXXXXXXXXXXX
        //                设备名称                                              GL50B
        //                保留字段                                              0
        //                汇报ID 类型                                             10
        //                运动状态                                               1
        //                -                                                     0
        //                电池百分比                                              100
        //                GNSS 导航定位精度 TTFF                                   4
        //                速度                                                   193
        //                方位                                                   0.00
        //                高度                                                   0
        //                经度                                                   -95.427812
        //                纬度                                                   34.242567
        //                GNSS UTC 时间                                         20181106105005
        //                MCC                                                   0272
        //                MNC                                                   0001
        //                LAC                                                   ABCD
        //                CELL ID                                               3952
        //                -                                                     2
        //                -                                                     “”
        //                组件扩展掩码                                            0
        //                CSQRSSI                                               3
        //                CSQBER                                                “”
        //                卫星数量                                                “”
        //                Report Count                                          2
        //                Max Count                                             20181106185006
        //                发送时间                                               20181106185006
        //                计数号码                                               FFF6
        public const string PATTERN_GTPOSITION_FORMAT = @"^\+(RESP|BUFF):__KEYWORD__,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),(?<DeviceName>[^,]*?),(?<Reserved1>[^,]*?),(?<ReportIDType>[^,]*?),(?<MotionStatus>[^,]*?),(?<Reserved2>[^,]*?),(?<BatteryPercentage>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved3>[^,]*?),(?<Reserved4>[^,]*?),(?<ComponentExpansionMask>[^,]*?),((?<CSQRSSI>[^,]*?),)?((?<CSQBER>[^,]*?),)?((?<NumberOfSatellites>[^,]*?),)?((?<ReportCount>[^,]*?),)?((?<MaxCount>[^,]*?),)?(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

        /// <summary>
        /// When the full pattern fails, for example because the field count differs,
        /// processCommonFields still runs. Every named group then reads as empty and unsuccessful,
        /// so guarded fields are skipped, strings become empty and numbers become 0.
        /// </summary>
        private void processGTCTN(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            string tmp = data.ToASCII();

            Match m = _rgxGtCtn.Match(tmp);

            dynamic c = new System.Dynamic.ExpandoObject();
            // ContentObject is assigned before it is filled, so the same expando reference carries
            // every property processCommonFields adds.
            dest.ContentObject = c;

            processCommonFields(m, c);
        }

        /// <summary>
        /// Same steps as processGTCTN, using the GTRTL pattern.
        /// </summary>
        private void processGTRTL(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            string tmp = data.ToASCII();

            Match m = _rgxGtRtl.Match(tmp);

            dynamic c = new System.Dynamic.ExpandoObject();
            dest.ContentObject = c;

            processCommonFields(m, c);
        }

        /// <summary>
        /// Same steps as processGTCTN, using the GTSTR pattern.
        /// </summary>
        private void processGTSTR(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            string tmp = data.ToASCII();

            Match m = _rgxGtStr.Match(tmp);

            dynamic c = new System.Dynamic.ExpandoObject();
            dest.ContentObject = c;

            processCommonFields(m, c);
        }

        /// <summary>
        /// Same steps as processGTCTN, using the GTDOG pattern.
        /// </summary>
        private void processGTDOG(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            string tmp = data.ToASCII();

            Match m = _rgxGtDog.Match(tmp);

            dynamic c = new System.Dynamic.ExpandoObject();
            dest.ContentObject = c;

            processCommonFields(m, c);
        }

        /// <summary>
        /// Same steps as processGTCTN, using the GTNMR pattern.
        /// </summary>
        private void processGTNMR(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            string tmp = data.ToASCII();

            Match m = _rgxGtNmr.Match(tmp);

            dynamic c = new System.Dynamic.ExpandoObject();
            dest.ContentObject = c;

            processCommonFields(m, c);
        }

        /// <summary>
        /// 处理定位信息上报
        /// </summary>
        /// <param name="m"></param>
        /// <param name="c"></param>
        private static void processCommonFields(Match m, dynamic c)
        {
            // MotionStatus: 运动状态（0：持续静止、1：持续运动、2：切换至运动状态、3：切换至静止状态）
            {
                // Non-optional groups like this one always succeed when the whole pattern matched,
                // even on an empty field. Their Success checks therefore only take effect on a
                // failed match; on the optional groups near the end, the checks mark fields the
                // message left out.
                Group g = m.Groups["MotionStatus"];
                if (g.Success)
                {
                    c.MotionStatusStr = g.ToString();
                }
            }

            // BatteryPercentage: 电池百分比（6V电池不应计算电量）
            // 取值范围：0~100
            {
                Group g = m.Groups["BatteryPercentage"];
                if (g.Success)
                {
                    c.BatteryPercentage = g.ToString();
                }
            }

            // GNSSAccuracy: GNSS导航定位精度
            {
                Group g = m.Groups["GNSSAccuracy"];
                if (g.Success)
                {
                    c.GNSSAccuracyStr = g.ToString();
                    // c.GNSSAccuracyStr is dynamic, so this TryParse call is bound at run time.
                    // Text such as "4" gives 4, while empty or non-integer text gives 0.
                    c.GNSSAccuracy = int.TryParse(c.GNSSAccuracyStr, out int tmpGNSSAccuracy)
                    ? tmpGNSSAccuracy
                    :0;
                }
            }

            // Speed: 速度
            {
                // Parsed with the invariant culture, so '.' is always the decimal point. Empty or
                // unparsable speed becomes 0, which looks the same as standing still.
                c.SpeedKph = float.TryParse(m.Groups["Speed"].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var tmpSpeed)
                ? tmpSpeed : 0;
            }

            // Azimuth: 方位
            {
                // For "193.7" the cast gives 193. A negative value such as "-0.5" truncates toward
                // zero and gives 0. No wrapping into 0–359 is done here.
                string azimuth = m.Groups["Azimuth"].ToString();
                // Empty or unparsable text maps to 0. A decimal value is truncated to whole degrees.
                c.Direction = float.TryParse(azimuth, NumberStyles.Float, CultureInfo.InvariantCulture, out var tmpAzimuth) ? (int)tmpAzimuth : 0;   // 方向（0-359，0度表示正北，顺时针计算）
                // Reads c.Direction after it is set, so these two statements must keep their
                // order.
                c.DirectionWord = Helper.degreeToDirection(c.Direction);   // 方向（文字描述）
            }

            // Altitude: 海拔
            {
                // Follows the same rule as speed: invariant culture, and 0 on failure. A float
                // keeps about seven significant digits, so a value like -95.427812 is held to
                // roughly five decimal places.
                c.Altitude = float.TryParse(m.Groups["Altitude"].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var tmpAltitude) ? tmpAltitude : 0;
            }

            // Longitude: 经度
            {
                // A missing longitude becomes 0, as does a missing latitude below, so an empty fix
                // reads as the point 0,0.
                c.Longitude = float.TryParse(m.Groups["Longitude"].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var tmpLongitude) ? tmpLongitude : 0;
            }

            // Latitude: 纬度
            {
                c.Latitude = float.TryParse(m.Groups["Latitude"].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var tmpLat) ? tmpLat : 0;
            }

            // GNSSUTCTime: GNSS发生时间
            {
                // The raw text is always stored. UtcDateTimeObject is added only when the text is
                // non-empty and passes Helper's validation, so readers of the expando must allow
                // for it being absent.
                c.UtcDateTimeStr = m.Groups["GNSSUTCTime"].ToString();
                if (!string.IsNullOrEmpty(m.Groups["GNSSUTCTime"].ToString())
                    && Helper.IsValidYYYYMMDDHHmmssToDateTime(c.UtcDateTimeStr))
                {
                    c.UtcDateTimeObject = Helper.YYYYMMDDHHmmssToDateTime(c.UtcDateTimeStr, DateTimeKind.Utc);
                }
            }


            // MCC: GSM网络的国家（运行商）数据 三位国家代码
            {
                // MCC, MNC, LAC and CellID are copied as text without parsing, so leading zeros
                // such as in 0272 are kept.
                c.MCC = m.Groups["MCC"].ToString();
            }

            // MNC: 2三位网络代码
            {
                c.MNC = m.Groups["MNC"].ToString();
            }

            // LAC
            {
                c.LAC = m.Groups["LAC"].ToString();
            }

            // CellID
            {
                c.CellID = m.Groups["CellID"].ToString();
            }

            // 组件扩充掩码
            // 其中Bit0 = 1：CSQ值为真
            // Bit1 = 1：CSQ误码率为真
            // Bit2 = 1：卫星数量为真
            // Bit3 = 1：醒3秒的报告数量为真
            // 每个位都是1，小部件扩展掩码会有一个值，解码字段会有一个值
            // 每个位为0，该字段不存在。
            // 默认为空
            Group gComponentExpansionMask = m.Groups["ComponentExpansionMask"];
            // Only the mask text is stored; the optional fields below are assigned by position,
            // not by its bits. The sample has six fields after the mask: 3, empty, empty, 2,
            // 20181106185006 and FFF6. From these the regex fills CSQRSSI, CSQBER,
            // NumberOfSatellites and ReportCount, then backtracks MaxCount out so the last two
            // values stay SendTime and CountNumber.
            if (gComponentExpansionMask.Success)
            {
                c.ComponentExpansionMaskStr = gComponentExpansionMask.ToString();
            }

            // 可选
            // CSQRSSI: 信号质量（RSSI） 取值范围：31, 1 ~ 30,99
            Group gCSQRSSI = m.Groups["CSQRSSI"];
            if (gCSQRSSI.Success)
            {
                c.CSQRSSI = m.Groups["CSQRSSI"].ToString();
            }

            // CSQBER: RXQUAL信号质量误码率 取值范围：0~7,99
            Group gCSQBER = m.Groups["CSQBER"];
            if (gCSQBER.Success)
            {
                c.CSQBER = m.Groups["CSQBER"].ToString();
            }
            // NumberOfSatellites: 卫星数量 取值范围：0~32
            Group gNumberOfSatellites = m.Groups["NumberOfSatellites"];
            if (gNumberOfSatellites.Success)
            {
                c.NumberOfSatellitesStr = m.Groups["NumberOfSatellites"].ToString();
            }

            // ReportCount and MaxCount are stored only when their optional groups took part in the
            // match. With fewer trailing fields these properties are absent rather than empty.
            Group gReportCount = m.Groups["ReportCount"];
            if (gReportCount.Success)
            {
                c.ReportCountStr = m.Groups["ReportCount"].ToString();
            }
            Group gMaxCount = m.Groups["MaxCount"];
            if (gMaxCount.Success)
            {
                c.MaxCountStr = m.Groups["MaxCount"].ToString();
            }
            // 发送时间 (UTC)
            {
                // Same handling as GNSSUTCTime: UtcSendTimeObject exists only for valid, non-empty
                // text.
                c.UtcSendTimeStr = m.Groups["SendTime"].ToString();
                if (!string.IsNullOrEmpty(m.Groups["SendTime"].ToString())
                    && Helper.IsValidYYYYMMDDHHmmssToDateTime(c.UtcSendTimeStr))
                {
                    c.UtcSendTimeObject = Helper.YYYYMMDDHHmmssToDateTime(c.UtcSendTimeStr, DateTimeKind.Utc);
                }
            }

            // 計數號碼
            {
                // The count number is kept both as its hex text (FFF6 in the sample) and as the
                // bytes Helper.HexToBytes returns for that text.
                c.CountNumberHexStr = m.Groups["CountNumber"].ToString();
                c.CountNumberHex = Helper.HexToBytes(c.CountNumberHexStr);
            }


        }


    }
}
