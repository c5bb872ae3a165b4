/*
 * Gives a trip report check service for a server. The typed overloads are chosen at compile time
 * for those three server classes, and the object overload takes every other caller.
 */
namespace QuariVan
{
    public interface ITripReportCheckServiceFactory
    {
        ITripReportCheckService getTripReportCheckService(FCTTMService server);

        ITripReportCheckService getTripReportCheckService(G900LSService server);

        ITripReportCheckService getTripReportCheckService(JimiService server);

        ITripReportCheckService getTripReportCheckService(object server);
    }
}
