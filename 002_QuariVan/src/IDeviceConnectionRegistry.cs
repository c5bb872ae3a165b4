/*
 * Tracks live device connections: it registers them by IMEI, removes them by connection key and
 * looks up the reachable connection.
 */
namespace QuariVan
{
    public interface IDeviceConnectionRegistry
    {
        void Register(string imei, DeviceConnection connection);
        void Unregister(string connectionKey);
        DeviceConnection GetReachable(string imei);
    }
}
