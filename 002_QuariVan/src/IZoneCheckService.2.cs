/*
 * Declares a check that maps one Device and LocationReport to a list of LocationReports.
 */
using System.Collections.Generic;
using QuariVan.EF;

namespace QuariVan {
    public interface IZoneCheckService {

        List<LocationReport> check(Device device, LocationReport lr);
    }
}
