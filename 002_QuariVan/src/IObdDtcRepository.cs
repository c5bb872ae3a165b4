/*
 * Contract for saving ObdDtc records and fetching the latest one for a numeric device id.
 */
using QuariVan.EF;

namespace QuariVan
{
    public interface IObdDtcRepository
    {
        void save(ObdDtc obdDtc);
        ObdDtc getLast(int deviceId);
    }
}
