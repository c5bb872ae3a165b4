/*
 * Declares two ways to get an NLog logger: by name or by object.
 */
using NLog;

namespace QuariVan;

public interface ILoggerFactory {

    ILogger getLogger(string name);
    ILogger getLogger(object o);
}
