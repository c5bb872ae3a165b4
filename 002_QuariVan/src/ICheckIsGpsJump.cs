/*
 * Contract for judging a device's location report; the result is a nullable bool, so callers must
 * handle null as well as true and false.
 */
namespace QuariVan
{
    public interface ICheckIsGpsJump
    {
        bool? isValid(int deviceId, QuariVan.EF.LocationReport report);
    }
}
