/*
 * Contract for checking a device's location report for ignition periods; nothing is returned to
 * the caller.
 */
namespace QuariVan
{
    public interface IIgnitionPeriodService
    {
        void check(QuariVan.EF.Device device, QuariVan.EF.LocationReport lr);
    }
}
