namespace QuariVan
{
    /// <summary>
    /// LocationReport.Type codes the trip check writes and reads; same numbers as EReportType.
    /// </summary>
    public enum EReportEnums
    {
        TripReport = (int)EReportType.Trip,
        TripStart = (int)EReportType.TripStart,
        Moving = (int)EReportType.Moving,
        Parked = (int)EReportType.Parked
    }
}
