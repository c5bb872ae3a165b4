/*
 * Contract for checking a device's location report against speed rules; it returns a
 * LocationReport to the caller.
 */
namespace QuariVan
{
    public interface ISpeedCheckService
    {
        QuariVan.EF.LocationReport check(QuariVan.EF.Device device, QuariVan.EF.LocationReport lr);
    }
}
