/*
 * Contract for sending a file to one device over an ITMClient, exposing its progress Index, its
 * Status and the time of its last activity.
 */
namespace QuariVan
{
    public interface IFWOTADeviceFileSender
    {
        string DeviceIdentifier { get; }
        int Index { get; set; }
        DeviceFwOtaStatus Status { get; }
        ITMClient TMClient { get; }
        DateTime LastActivityTimestamp { get; }
        void Send();
    }
}
