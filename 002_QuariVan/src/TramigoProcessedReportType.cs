namespace QuariVan
{
    /// <summary>
    /// Report types the legacy processor sets for reports whose layout has a name of its own;
    /// the values are the LocationReport.Type codes of those reports.
    /// </summary>
    public enum TramigoProcessedReportType
    {
        LegacyTripStartOrWithAnalog = EReportType.TripStart,
        DurationOsSummaryReport = EReportType.IdleEnd
    }
}
