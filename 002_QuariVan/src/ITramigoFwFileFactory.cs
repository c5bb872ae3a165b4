/*
 * Builds a firmware file object from a path for a given device type.
 */
namespace QuariVan
{
    public interface ITramigoFwFileFactory
    {
        ITramigoFwFile Make(string path, EDeviceType deviceType);
    }
}
