/*
 * Contract for a trip checker that is started and stopped. It tracks device ids, checks location
 * reports against a current time that the caller supplies, and works out report types from a speed
 * that may be null. It also takes a minimum speed below which a device is not treated as moving.
 */
namespace QuariVan
{
    public interface ITripReportCheckService
    {
        void start();
        void stop();
        QuariVan.EF.LocationReport check(QuariVan.EF.Device device, QuariVan.EF.LocationReport lrNow, DateTime currentDt);
        void AddDeviceId(int deviceId);
        bool HasDeviceId(int deviceId);
        EReportType GetReportTypeFromSpeed(double? speed,QuariVan.EF.LocationReport lr);

        bool HasStartLocation(int deviceId);

        void setMinimumSpeedToConsiderMoving(int speed);
    }
}
