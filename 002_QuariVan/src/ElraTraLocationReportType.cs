namespace QuariVan
{
    /// <summary>
    /// LocationReport.Type codes of the ElraTra alarms; same numbers as EReportType.
    /// </summary>
    public enum ElraTraLocationReportType
    {
        HarshCornering = (int)EReportType.HarshCornering,
        PowerCut = (int)EReportType.PowerCut
    }
}
