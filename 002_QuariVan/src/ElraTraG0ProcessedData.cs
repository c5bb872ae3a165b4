/*
 * Holds a message's parsed header fields and builds the "*supplier,IMEI,command#" reply.
 */
namespace QuariVan;

public class ElraTraG0ProcessedData : ProcessedData
{
    public string SupplierName;
    public string IMEI;
    public string Command;

    public byte[] GetResponse()
    {
        string data = $"*{SupplierName},{IMEI},{Command}#";
        return Helper.StringToBytes(data);
    }
}
