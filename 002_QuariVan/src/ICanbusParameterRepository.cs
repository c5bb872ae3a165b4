/*
 * Contract for resolving a CanbusParameter record from a class id, name, unit symbol and
 * undefinedBytes, with a logger passed in.
 */
namespace QuariVan
{
    public interface ICanbusParameterRepository
    {
        QuariVan.EF.CanbusParameter getOrAddCanbusParameter(int classId,string name,string unitSymbol,string undefinedBytes, NLog.ILogger logger);      
    }
}
