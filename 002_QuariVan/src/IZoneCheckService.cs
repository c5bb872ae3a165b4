/*
 * Contract for checking a device's location report against zones; it returns a list of location
 * reports.
 */
namespace QuariVan
{
    public interface IZoneCheckService
    {

        List<QuariVan.EF.LocationReport> check(QuariVan.EF.Device device, QuariVan.EF.LocationReport lr);

    }
}
