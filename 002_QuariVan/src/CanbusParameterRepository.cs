/*
 * Hands CAN bus parameter lookups to DbHelper.getOrAddCanbusParameter, which finds or adds a
 * parameter by class ID, name, unit symbol and byte string, and logs with a logger built once per
 * repository.
 */
using QuariVan.EF;

namespace QuariVan
{
    public class CanbusParameterRepository : ICanbusParameterRepository
    {
        NLog.ILogger _logger;

        public CanbusParameterRepository(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.getLogger(this);
        }

        public CanbusParameter getOrAddCanbusParameter(int classId, string name, string unitSymbol, string undefinedBytes, NLog.ILogger logger)
        {
            return DbHelper.getOrAddCanbusParameter(classId, name, unitSymbol, undefinedBytes, _logger);
        }
    }
}
