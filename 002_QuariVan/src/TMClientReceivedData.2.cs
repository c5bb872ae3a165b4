/*
 * Pairs a client with the raw bytes it sent and renders them as hex or ASCII. The copy constructor
 * shares the same array rather than copying it.
 */
using System.Text;
using NLog;

namespace QuariVan;

public class TMClientReceivedData
{
    protected static NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
    protected byte[] _data;
    protected ITMClient _client;

    protected byte[] _revertedData;

    public byte[] Data => _data;

    public ITMClient Client => _client;
    
    public TMClientReceivedData(ITMClient client, byte[] data)
    {
        _client = client;
        _data = data;
    }
    
    public TMClientReceivedData(TMClientReceivedData tmClientReceivedData)
    {
        _client = tmClientReceivedData.Client;
        _data = tmClientReceivedData.Data;
    }

    public string DataString => Helper.BytesToHex(_data);

    /// <summary>
    /// Encoding.ASCII turns each byte above 0x7F into '?'.
    /// </summary>
    public string ToASCII()
    {
        return Encoding.ASCII.GetString(_data);
    }
}
