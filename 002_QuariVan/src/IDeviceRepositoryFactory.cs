/*
 * Makes a device repository for the given caller object.
 */
namespace QuariVan
{
    public interface IDeviceRepositoryFactory
    {
        IDeviceRepository make(object caller);
    }
}
