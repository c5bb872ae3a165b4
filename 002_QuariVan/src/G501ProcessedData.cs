/*
 * Empty ProcessedData subtype for G501 that adds no fields or behaviour.
 */
namespace QuariVan
{
    public class G501ProcessedData : ProcessedData
    {
        public G501ProcessedData()
        {
            
        }
    }
}
