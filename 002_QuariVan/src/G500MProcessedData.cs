using NLog;
using System.Numerics;
namespace QuariVan
{
    /// <summary>
    /// Adds no members; all of its data comes from ProcessedData.
    /// </summary>
    public class G500MProcessedData : ProcessedData
    {

        public G500MProcessedData() : base()
        {
           
        }
 
    }
}
