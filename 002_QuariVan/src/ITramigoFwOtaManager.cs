/*
 * Contract for FW OTA sessions that are keyed two ways. Remote endpoint strings are used for mode
 * checks and index updates, and device identifiers are used for mode checks and for StartFwOta.
 */
namespace QuariVan
{
    public interface ITramigoFwOtaManager
    {
        bool CheckRemoteEndpointIsFwOtaMode(string remoteEndpoint);
        bool CheckDeviceIdentifierIsFwOtaMode(string deviceIdentifier);
        void StartFwOta(ITMClient tmClient, string deviceIdentifier, EDeviceType deviceType);
        void SetIndex(string remoteEndpoint, int index);
    }
}
