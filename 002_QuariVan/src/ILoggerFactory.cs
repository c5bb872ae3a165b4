/*
 * Contract returning NLog loggers, looked up either by a string name or by an object.
 */
using NLog;

namespace QuariVan
{
    public interface ILoggerFactory
    {
        NLog.ILogger getLogger(String name);
        NLog.ILogger getLogger(Object o);

    }
}
