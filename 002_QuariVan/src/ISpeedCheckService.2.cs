/*
 * Declares a check that takes a Device and a LocationReport and returns a LocationReport.
 */
using QuariVan.EF;

namespace QuariVan {
    public interface ISpeedCheckService {
        LocationReport check(Device device, LocationReport lr);
    }
}
