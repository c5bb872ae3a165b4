namespace QuariVan
{
    /// <summary>
    /// Ignition LocationReport.Type codes; same numbers as EReportType.
    /// </summary>
    public enum ReportType
    {
        IGNITION_ON = (int)EReportType.IgnitionOn,
        IGNITION_OFF = (int)EReportType.IgnitionOff
    }
}
