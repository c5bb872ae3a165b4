/*
 * Runs zone checks for a device's location report by handing both to DbHelper.processZoneChecking
 * with a logger made for this service, and returns the list of location reports that call
 * produces.
 */
using System.Collections.Generic;
namespace QuariVan
{
    public class ZoneCheckService : IZoneCheckService
    {
        IDeviceRepository _deviceRepository;

        ILocationReportRepository _locationReportRepository;

        ILoggerFactory _loggerFactory;

        public ZoneCheckService(IDeviceRepository deviceRepository, ILocationReportRepository locationReportRepository, ILoggerFactory loggerFactory)
        {
            _deviceRepository = deviceRepository;
            _locationReportRepository = locationReportRepository;
            _loggerFactory = loggerFactory;
        }

        public List<EF.LocationReport> check(EF.Device device, EF.LocationReport lr)
        {
            // A logger is requested on every call rather than kept in a field.
            var logger = _loggerFactory.getLogger(this);
            return DbHelper.processZoneChecking(device, lr, logger);
        }
    }
}
