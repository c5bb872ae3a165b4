/*
 * Defines the text protocol for one family of tracker devices: command codes, an outbound command
 * format, regex patterns for each inbound message kind, cache key templates, and compiled Regex
 * objects built from those patterns. Every message is framed as '*', a two-character supplier
 * field, the device identifier, a command and comma-separated fields, closed by '#'. The header
 * pattern matches only the leading fields of any frame, so it yields the command, while each data
 * pattern is anchored at both ends and captures one message kind's fields by name.
 */
using System.Text.RegularExpressions;


namespace QuariVan
{
    public class ElraTraG0Constants
    {
        public const string COMMAND_HEARTBEAT = "HTBT";
        public const string COMMAND_LOGIN = "V0";
        public const string COMMAND_V1 = "V1";
        public const string COMMAND_V2 = "V2";
        public const string COMMAND_V3_LBS = "V3";
        public const string COMMAND_V4 = "V4";
        public const string COMMAND_V5_WIFI = "V5";

        /// <summary>
        /// Takes five arguments and adds an empty trailing field before '#', e.g.
        /// ("AB","123","X","a","b") gives "*AB,123,X,a,b,#".
        /// </summary>
        public const string SEND_COMMAND_FORMAT = "*{0},{1},{2},{3},{4},#";

        /// <summary>
        /// SupplierName is any two characters, IMEI runs to the next comma and Command stops at a
        /// comma or '#'; with no end anchor, "*AB,123,V1,..." yields Command "V1".
        /// </summary>
        public const string DEVICE_HEADER_PATTERN = """^\*(?<SupplierName>.{2}),(?<IMEI>[^,]*),(?<Command>[^,#]*)""";

        /// <summary>
        /// One optional whitespace character may precede HTBT, and nothing may follow the closing
        /// '#'.
        /// </summary>
        public const string DEVICE_HEARTBEAT_DATA = """^\*(?<SupplierName>.{2}),(?<IMEI>[^,]*?),\s?HTBT#$""";

        // G200 specific
        public const string DEVICE_HEARTBEAT_DATA_G200 = """^\*(?<SupplierName>.{2}),(?<IMEI>[^,]*?),\s?HTBT,(?<BatPercent>.*)#$""";

        public const string DEVICE_LOGIN_DATA = """^\*(?<SupplierName>.{2}),(?<IMEI>[^,]*?),\s?V0#$""";

        /// <summary>
        /// Each field group is lazy and excludes commas, so it stops at the next comma; an empty
        /// field gives an empty group rather than a failed match.
        /// </summary>
        public const string DEVICE_GPS_DATA_V1 = """^\*(?<SupplierName>.{2}),(?<IMEI>[^,]*?),V1,(?<HHMMSS>[^,]*?),(?<S>[^,]*?),(?<Latitude>[^,]*?),(?<D>[^,]*?),(?<Longitude>[^,]*?),(?<G>[^,]*?),(?<Speed>[^,]*?),(?<Direction>[^,]*?),(?<DDMMYY>[^,]*?),(?<EquStatus>[^,]*?)#$""";

        public const string DEVICE_GPS_DATA_V2 = """^\*(?<SupplierName>.{2}),(?<IMEI>[^,]*?),V2,(?<HHMMSS>[^,]*?),(?<S>[^,]*?),(?<Latitude>[^,]*?),(?<D>[^,]*?),(?<Longitude>[^,]*?),(?<G>[^,]*?),(?<Speed>[^,]*?),(?<Direction>[^,]*?),(?<DDMMYY>[^,]*?),(?<EquStatus>[^,]*?)#$""";

        /// <summary>
        /// Differs from V1 and V2 by two extra fields, CMD and hhmmsscmd, ahead of the time field.
        /// </summary>
        public const string DEVICE_GPS_DATA_V4 = """^\*(?<SupplierName>.{2}),(?<IMEI>[^,]*?),V4,(?<CMD>[^,]*?),(?<hhmmsscmd>[^,]*?),(?<HHMMSS>[^,]*?),(?<S>[^,]*?),(?<Latitude>[^,]*?),(?<D>[^,]*?),(?<Longitude>[^,]*?),(?<G>[^,]*?),(?<Speed>[^,]*?),(?<Direction>[^,]*?),(?<DDMMYY>[^,]*?),(?<EquStatus>[^,]*?)#$""";
        
        //*<SupplierName>,<IMEI>,V3,<hhmmss>,<MCC>,<MNC>,<BaseNumber>,<LAC>,<CellID>,<RS>,<dBm>,<BatteryInfo>,<FailureInfo>,<Cont>,<ddmmyy>,<EquStatus>#
        //*HQ,4353089912,V3,180223,234,33,4,4129,20933,51,-63,100,,N,180223,3F0C00001#
        //MobileCountryCode            -> MCC
        //MobileNetworkCode            -> MNC
        //LocationAreaCode             -> LAC
        public const string DEVICE_GPS_DATA_V3_LBS = """^\*(?<SupplierName>.{2}),(?<IMEI>[^,]*?),V3,(?<HHMMSS>[^,]*?),(?<BaseInfo>(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<BaseNumber>[^,]*?),(?<LAC>[^,]*?),(?<CellId>[^,]*?),(?<RS>[^,]*?),(?<dBm>[^,]*?)),(?<BatteryInfo>.*),(?<FailureInfo>[^,]*?),(?<Cont>[^,]*?),(?<DDMMYY>[^,]*?),(?<EquStatus>[^,]*?)#$""";

        //*AAAAAA,5314127816,V5,131751,12,B5E7FE4C63F4,B5A5E1E90CB0,B5A5FB469C10,B5A5E24E98B0,B5E7FBA330C0,B5AB235C68E4,B0789084B378,B5E7FEA1E5F4,B5E7FC4217F8,B5A5FEC14418,031,138,F7,010100,250328#
        public const string DEVICE_GPS_DATA_V5_WIFI = """^\*(?<SupplierName>.{2}),(?<IMEI>[^,]*?),V5,(?<HHMMSS>[^,]*?),(?<WifiNumber>[^,]*?),(?<WifiInfo>[^,]*?),(?<BatteryInfo>.*),(?<DDMMYY>[^,]*?),(?<EquStatus>[^,]*?)#$""";

        #region Cache Key TemplatesCR

        /// <summary>
        /// Interpolation with no holes turns {{0}} into a literal {0} for later string.Format, e.g.
        /// formatting with 42 gives "IGNITION_STATUS_42".
        /// </summary>
        public const string KEY_CACHE_DEVICE_IGNITION_STATUS = $"IGNITION_STATUS_{{0}}";

        public const string KEY_CACHE_POWER_CUT_ALARM = $"CTKG0_POWER_CUT_ALARM_{{0}}";

        public const string KEY_CACHE_DEVICE_HARSH_CORNERING = $"CTKG0_HARSH_CORNERING_{{0}}";

        public const string KEY_CACHE_DEVICE_HARSH_BRAKING = $"CTKG0_HARSH_BRAKING_{{0}}";

        public const string KEY_CACHE_DEVICE_HARSH_ACCELERATION = $"CTKG0_HARSH_ACCELERATION_{{0}}";

        #endregion

        #region RegularExpressions
        /// <summary>
        /// Built once when the class is first used; RegexOptions.Compiled trades slower startup for
        /// faster repeated matching.
        /// </summary>
        public static readonly Regex RgxHeader = new Regex(ElraTraG0Constants.DEVICE_HEADER_PATTERN, RegexOptions.Compiled);

        public static readonly Regex RgxHeartbeatData = new Regex(ElraTraG0Constants.DEVICE_HEARTBEAT_DATA, RegexOptions.Compiled);

        // G200 specific
        public static readonly Regex RgxHeartbeatDataG200 = new Regex(ElraTraG0Constants.DEVICE_HEARTBEAT_DATA_G200, RegexOptions.Compiled);

        public static readonly Regex RgxLoginData = new Regex(ElraTraG0Constants.DEVICE_LOGIN_DATA, RegexOptions.Compiled);


        public static readonly Regex RgxGpsDataV1 = new Regex(ElraTraG0Constants.DEVICE_GPS_DATA_V1, RegexOptions.Compiled);

        public static readonly Regex RgxGpsDataV2 = new Regex(ElraTraG0Constants.DEVICE_GPS_DATA_V2, RegexOptions.Compiled);

        public static readonly Regex RgxGpsDataV4 = new Regex(ElraTraG0Constants.DEVICE_GPS_DATA_V4, RegexOptions.Compiled);

        /// <summary>
        /// BatteryInfo is a greedy .* that can span commas, and backtracking leaves exactly the
        /// last four fields to FailureInfo, Cont, DDMMYY and EquStatus. In the sample above,
        /// BatteryInfo is "100" and FailureInfo is empty. BaseInfo also captures MCC through dBm as
        /// one string.
        /// </summary>
        public static readonly Regex RgxGpsDataV3Lbs = new Regex(ElraTraG0Constants.DEVICE_GPS_DATA_V3_LBS, RegexOptions.Compiled);
        
        /// <summary>
        /// WifiInfo takes only the first access-point field. The greedy BatteryInfo then absorbs
        /// every remaining access-point field and any other fields, leaving only the last two for
        /// DDMMYY and EquStatus.
        /// </summary>
        public static readonly Regex RgxGpsDataV5Wifi = new Regex(ElraTraG0Constants.DEVICE_GPS_DATA_V5_WIFI, RegexOptions.Compiled);
        

        #endregion
    }
}
