/*
 * Contract for reading logs either as raw bytes or as key-value info. A log is selected by device
 * id and date, or by date and a numeric index, and LogSources lists the sources as strings.
 */
namespace QuariVan
{
    public interface ILogReaderService
    {
        String[] LogSources();
        byte[] GetLog(int deviceId, DateTime date);
        byte[] GetLog(DateTime date, int index);
        Dictionary<string, string> GetLogInfo(int deviceId, DateTime date);
        Dictionary<string, string> GetLogInfo(DateTime date, int index);
    }
}
