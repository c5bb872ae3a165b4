namespace QuariVan
{
    public partial class TramigoM2Mv2Processor
    {
        /// <summary>
        /// What opens and closes the trip of an M2M trip report. The value is the report type the
        /// trip is stored as: a trip report.
        /// </summary>
        public enum TRIP_ACTION
        {
            Ignition = EReportType.Trip
        }
    }
}
