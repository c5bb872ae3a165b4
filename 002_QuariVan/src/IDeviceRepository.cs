/*
 * Contract for Device records: lookup by numeric id or by IMEI, creation from a string device id
 * and an EDeviceType, and updates to a device's protocol and vehicle data. The add methods take
 * the device id as a string, while the lookup and update methods take the numeric int id.
 */
using QuariVan;

namespace QuariVan
{
    public interface IDeviceRepository
    {
        QuariVan.EF.Device getOrAddDevice(string deviceId, EDeviceType deviceType);

        QuariVan.EF.Device getOrAddDeviceIfAutoAdd(string deviceId, EDeviceType deviceType);

        QuariVan.EF.Device addDevice(string deviceId, EDeviceType deviceType);

        QuariVan.EF.Device getByImei(string imei);

        QuariVan.EF.Device get(int deviceId);

        QuariVan.EF.Device setDeviceProtocol(int deviceId,string protocol);

        QuariVan.EF.Device updateDeviceVehicleData(int deviceId, string vin,string supportedMask,string brandModel, NLog.ILogger logger);

    }
}
