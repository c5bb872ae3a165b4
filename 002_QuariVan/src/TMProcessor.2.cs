/*
 * Declares the one conversion step from received client data to ProcessedData.
 */
namespace QuariVan
{
    public abstract class TMProcessor
    {
        public abstract ProcessedData Process(TMClientReceivedData data);
    }



}
