/*
 * Numbers the kinds of accessory a device can report, with UNKOWN as zero and so the default
 * value.
 */
namespace QuariVan
{
    public enum BleAccessory
    {
        UNKOWN = 0,
        FLS = 1,
        Env = 2,
        PelvotraTracker = 3,
        PalletTracker = 4,
        PaperTag = 5,
        Beacon = 6,
        KeychainButton = 7,
        DoorSensor = 8
    }
}
