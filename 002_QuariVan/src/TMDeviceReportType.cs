namespace QuariVan
{
    /// <summary>
    /// LocationReport.Type codes of the TF device reports; a periodic report is a moving one.
    /// </summary>
    public enum TMDeviceReportType
    {
        PeriodicReport = (int)EReportType.Moving,
        Parked = (int)EReportType.Parked
    }
}
