using NLog;
using System.Numerics;
namespace QuariVan
{
    /// <summary>
    /// Adds no members; all of its data comes from DraleVik.
    /// </summary>
    public class G500MProcessedData : DraleVik
    {

        public G500MProcessedData() : base()
        {
           
        }
 
    }
}
