/*
 * Declares start and stop calls, a report check given a device, a location report and the current
 * time, per-device id tracking, and a speed-to-report-type mapping.
 */
using System;
using QuariVan.EF;

namespace QuariVan {
    public interface ITripReportCheckService {
        public void start();
        public void stop();
        LocationReport check(Device device, LocationReport lrNow, DateTime currentDt);
        void AddDeviceId(int deviceId);
        bool HasDeviceId(int deviceId);
        EReportType GetReportTypeFromSpeed(double? speed, LocationReport lr);
        bool HasStartLocation(int deviceId);
        void setMinimumSpeedToConsiderMoving(int speed);
    }
}
