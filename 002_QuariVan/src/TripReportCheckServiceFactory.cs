/*
 * Hands out the trip checking service for a device server. Every overload, including the object
 * fallback, returns the same TripReportCheckServiceV2 instance, so the TripReportCheckService
 * passed to the constructor is held but never returned. The overload is chosen at compile time
 * from the argument's static type.
 */
namespace QuariVan
{
    public class TripReportCheckServiceFactory : ITripReportCheckServiceFactory
    {
        private TripReportCheckService _tripReportCheckService;
        private TripReportCheckServiceV2 _tripReportCheckServiceV2;

        public TripReportCheckServiceFactory(TripReportCheckService tripReportCheckService, TripReportCheckServiceV2 tripReportCheckServiceV2)
        {
            _tripReportCheckService = tripReportCheckService;
            _tripReportCheckServiceV2 = tripReportCheckServiceV2;
        }

        public ITripReportCheckService getTripReportCheckService(FCTTMService server)
        {
            return _tripReportCheckServiceV2;
        }

        public ITripReportCheckService getTripReportCheckService(G900LSService server)
        {
            return _tripReportCheckServiceV2;
        }

        public ITripReportCheckService getTripReportCheckService(JimiService server)
        {
            return _tripReportCheckServiceV2;
        }

        public ITripReportCheckService getTripReportCheckService(object server)
        {
            return _tripReportCheckServiceV2;
        }
    }
}
