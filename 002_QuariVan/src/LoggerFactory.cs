/*
 * Returns NLog loggers by name, or by an object's full runtime type name.
 */
namespace QuariVan
{
	public class LoggerFactory : ILoggerFactory
	{
		public NLog.ILogger getLogger(string name)
		{
			return NLog.LogManager.GetLogger(name);
		}

		public NLog.ILogger getLogger(object o)
		{
			return NLog.LogManager.GetLogger(o.GetType().FullName);
			
		}
	}

}
