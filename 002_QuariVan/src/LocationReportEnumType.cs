namespace QuariVan
{
    /// <summary>
    /// LocationReport.Type codes by the names the CTK G0 worker uses; same numbers as EReportType.
    /// </summary>
    public enum LocationReportEnumType
    {
        IgnitionOn = (int)EReportType.IgnitionOn,
        IgnitionOff = (int)EReportType.IgnitionOff,
        Moving = (int)EReportType.Moving,
        Stopped = (int)EReportType.Stopped,
        Parked = (int)EReportType.Parked,
        KickedStart = (int)EReportType.HarshAcceleration,
        SuddenStop = (int)EReportType.HarshDeceleration
    }
}
