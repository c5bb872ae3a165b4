/*
 * Reports device connection changes: a connect or disconnect by connection key, a disconnect of
 * all at once, and a device powering on. Each call can carry optional processed data.
 */
namespace QuariVan
{
    public interface IPublishConnectionStatus
    {
        void Connected(string connectionKey, EF.Device device, object processedData = null);
        void Disconnected(string connectionKey, object processedData = null);
        void DisconnectAll(object processedData = null);
        void PoweredOn(EF.Device device, object processedData = null);
    }
}
