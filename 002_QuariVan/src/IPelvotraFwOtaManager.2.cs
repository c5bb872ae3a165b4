
/*
 * Declares firmware-OTA mode checks by remote endpoint or by device identifier, a start call that
 * takes an ITMClient and a device type, and a per-endpoint index setter.
 */
namespace QuariVan {
    public interface IPelvotraFwOtaManager {

        bool CheckRemoteEndpointIsFwOtaMode(string remoteEndpoint);
        bool CheckDeviceIdentifierIsFwOtaMode(string deviceIdentifier);
        void StartFwOta(ITMClient tmClient, string deviceIdentifier, EDeviceType deviceType);
        void SetIndex(string remoteEndpoint, int index);
    }
}
