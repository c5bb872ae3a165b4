/*
 * Holds the fields of a parsed Queclink report on top of ProcessedData, keeping send time and
 * count number as hex strings.
 */
namespace QuariVan
{
    /// <summary>
    /// Parsed Queclink report.
    /// </summary>
    public class QueclinkProcessedData : ProcessedData
    {
        public string ProtocolName;
        public string ProtocolVersion;
        public string DeviceId;
        public string VIN;
        public string DeviceName;
        public string SendTimeHex;
        public string CountNumberHex;
    }
}
