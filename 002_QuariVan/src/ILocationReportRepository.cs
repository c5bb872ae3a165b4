/*
 * Saves location reports and soft-deletes them by id.
 */
namespace QuariVan
{
    public interface ILocationReportRepository
    {
        void save(QuariVan.EF.LocationReport lr);

        void softDelete(long id);
    }
}
