/*
 * Runs the speed check for a device's location report by handing both, plus a freshly obtained
 * logger, to DbHelper.
 */
using NLog;
using QuariVan.EF;

namespace QuariVan;

public class SpeedCheckService : ISpeedCheckService
{
    private ILoggerFactory _loggerFactory;

    public SpeedCheckService(ILoggerFactory loggerFactory)
    {
        _loggerFactory = loggerFactory;
    }
    
    public LocationReport check(Device device, LocationReport lr)
    {
        var logger = _loggerFactory.getLogger(this);
        return DbHelper.processSpeedCheck(device,lr,logger);
    }
}
