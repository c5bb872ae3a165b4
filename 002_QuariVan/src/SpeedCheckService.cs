/*
 * Passes a device and its location report to DbHelper.processSpeedCheck, with a logger from the
 * injected factory, and returns whatever report that gives back.
 */
using QuariVan.EF;
using NLog;


namespace QuariVan
{
    public class SpeedCheckService : ISpeedCheckService
    {
        private ILoggerFactory _loggerFactory;

        public SpeedCheckService(ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory;
        }

        public LocationReport check(Device device, LocationReport lr)
        {
            ILogger logger = _loggerFactory.getLogger(this);
            return DbHelper.processSpeedCheck(device, lr, logger);
        }
    }

}
