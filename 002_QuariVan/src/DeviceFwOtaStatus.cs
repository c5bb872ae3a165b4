/*
 * Lists the states a device FW OTA transfer goes through; NotStarted is zero and so the default
 * value.
 */
namespace QuariVan
{
    public enum DeviceFwOtaStatus
    {
        NotStarted = 0,
        Start = 1,
        OnGoing = 2,
        Disconnected = 3,
        Finished = 4,
        Error = 5
    }
}
