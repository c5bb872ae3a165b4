/*
 * Database helpers for a device-tracking service, each call opening its own short-lived
 * CoreContext and sharing no state except the per-device creation locks. getOrAddDevice finds an
 * enabled device whose IMEI ends with the given id, or else creates it under a per-id semaphore. A
 * new device also gets a Permission row, which is then linked to the Administrators group.
 * Incoming location reports pass through resolveLandmark, processZoneChecking and
 * processSpeedCheck, which annotate the report or save derived zone and speeding reports. The
 * remaining helpers read and update outbound SMS, CAN bus data, modems, OBD codes and the device
 * protocol.
 */
using NLog;
using NodaTime;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using QuariVan.EF;
using Microsoft.EntityFrameworkCore;

namespace QuariVan
{
    public class DbHelper
    {
        /// <summary>
        /// One semaphore per exact device id string, created on first use by the creation path.
        /// Nothing here removes entries, so the dictionary keeps one entry for every distinct id
        /// that reached creation.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _deviceCreationLocks = new();
        /// <summary>
        /// Uses TeltonikaTcpTeltonika as the type given to a device that has to be created.
        /// </summary>
        public static Device getOrAddDevice(String deviceId, ILogger logger)
        {
            return getOrAddDevice(deviceId, logger, EDeviceType.TeltonikaTcpTeltonika);
        }

        /// <summary>
        /// Passes no logger, so a creation made through this overload is not logged.
        /// </summary>
        public static Device getOrAddDevice(String deviceId, EDeviceType deviceType)
        {
            return getOrAddDevice(deviceId, null, deviceType);
        }

        /// <summary>
        /// Matching is by suffix, so "12345" matches a stored IMEI ending in those digits. A null
        /// Enabled counts as enabled. With several matches, the first row returned is used; the
        /// query sets no ordering.
        /// </summary>
        public static Device getDevice(String deviceId)
        {
            using (CoreContext c = new CoreContext())
            {
                return c.Devices
                    .Where(d => d.IMEI.EndsWith(deviceId) && (d.Enabled == null || d.Enabled.Value)) 
                    .ToList()
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// Returns the existing device with IsNew false, or a newly saved one with IsNew true that
        /// has also been granted to the Administrators group.
        /// </summary>
        public static Device getOrAddDevice(String deviceId, ILogger logger, EDeviceType deviceType)
        {
            var key = deviceId; // Use exact IMEI for consistent lock key

            // First check (outside lock): Fast path for existing device
            using (CoreContext c = new CoreContext())
            {
                // Fast path without the lock: most calls are for devices that already exist and
                // return here without touching the semaphore.
                Device device = c.Devices
                    .Where(d => d.IMEI.EndsWith(key) && (d.Enabled == null || d.Enabled.Value))
                    .ToList()
                    .FirstOrDefault();

                if (device != null)
                {
                    device.IsNew = false;
                    return device;
                }
            }

            // Acquire per-device lock for creation (serializes for same IMEI, parallel for others)
            var semaphore = _deviceCreationLocks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
            // Blocks the thread synchronously, so a second caller with the same id waits until the
            // first has saved the device and released the lock.
            semaphore.Wait();
            try
            {
                // Double-check inside lock: Another thread might have added it
                using (CoreContext c = new CoreContext())
                {
                    // The query is repeated under the lock because another caller may have
                    // inserted the device between the first check and acquiring the lock; without
                    // it the device would be created twice.
                    Device device = c.Devices
                        .Where(d => d.IMEI.EndsWith(key) && (d.Enabled == null || d.Enabled.Value))
                        .ToList()
                        .FirstOrDefault();

                    if (device == null)
                    {
                        // Create new device (protected by lock)
                        device = new Device();
                        // Name and IMEI both hold the full id, so a later suffix lookup with the
                        // same id finds this row.
                        device.Name = deviceId;
                        device.Mobile_No = "Unknown";
                        device.DeviceType = (int)deviceType;
                        device.IMEI = deviceId;
                        device.Password = "123456";
                        device.Enabled = true;
                        device.Flag = true;
                        device.DateTimeCreated = DateTime.Now;
                        device.DateTimeLastModified = DateTime.Now;

                        c.Devices.Add(device);
                        // Saving assigns device.ID, which the log line and addDevicePermission
                        // both read.
                        c.SaveChanges();
                        device.IsNew = true;
                        if (logger != null) logger.Info("Device Added: " + device.ID);

                        // The permission rows are written in separate contexts while the lock is
                        // still held. A caller on the fast path can already see the device before
                        // its permission exists.
                        addToAdministratorsGroup(device);
                    }
                    else
                    {
                        device.IsNew = false;
                    }

                    return device;
                }
            }
            finally
            {
                // Released in finally so that a failure during creation does not leave this id
                // locked for later callers.
                semaphore.Release();
            }
        }

        /// <summary>
        /// Performs two inserts in order: the Permission row first, whose Access_ID the link row
        /// then needs.
        /// </summary>
        public static void addToAdministratorsGroup(Device device)
        {
            addPermissionToAdministrator(addDevicePermission(device));
        }

        public static Permission addDevicePermission(Device device)
        {
            Permission permission = new Permission();
            permission.Access_Type = (int)EPermissionTypes.Device;
            // Stores the device ID as text, so ID 42 becomes "42".
            permission.Access_Value = device.ID+"";

            using (CoreContext c = new CoreContext())
            {
                c.Permissions.Add(permission);
                // SaveChanges fills permission.Access_ID, which addPermissionToAdministrator
                // copies into the link row.
                c.SaveChanges();
            }

            return permission;
        }

        public static RL_UserGroup_Permission addPermissionToAdministrator(Permission p)
        {
            // The group is loaded in its own context and only its User_Group_ID is used.
            UserGroup ug = getAdministratorsGroup();
            RL_UserGroup_Permission ur = new RL_UserGroup_Permission();
            ur.Access_ID = p.Access_ID;
            ur.Enabled = true;
            ur.UserGroup_ID = ug.User_Group_ID;

            using (CoreContext c = new CoreContext())
            {
                c.RL_UserGroup_Permissions.Add(ur);
                c.SaveChanges();
            }

            return ur;
        }

        public static UserGroup getAdministratorsGroup()
        {
            UserGroup ug;
            using (CoreContext c = new CoreContext())
            {
                // Exact match on the description; if several groups share it, whichever row comes
                // first is used.
                ug = c.UserGroups.Where(u => u.User_Group_Desc == "Administrators").FirstOrDefault();
            }

            return ug;
        }

        /// <summary>
        /// Picks the next message to send to a destination ending with imei. It must have status 0,
        /// 3 or 5, a RetryNo that is null or at most 5, no DateSent, and a creation time within the
        /// last seven days. The highest Priority wins, and among equal priorities the oldest
        /// DateCreated wins: with priorities 2, 2 and 1, the older of the two priority-2 rows is
        /// returned.
        /// </summary>
        public static OutboundSMS getFirstOutboundSMS(String imei)
        {
            CoreContext c = new CoreContext();
            // The cutoff is based on local time, DateTime.Now, so DateCreated is compared as local
            // time.
            DateTime age = DateTime.Now.AddDays(-7);
            return c.OutboundSMS
                    .Where(o => (o.Status == 0 || o.Status == 3 || o.Status == 5) && 
                    (o.RetryNo == null || o.RetryNo.Value <= 5) && 
                    o.DateSent == null && o.Destination.EndsWith(imei) && 
                    o.DateCreated >= age)
                    .OrderByDescending(o => o.Priority)
                    .ThenBy(o => o.DateCreated)
                    .FirstOrDefault();
        }

        /// <summary>
        /// Looks up by classId only. name, unitSymbol and undefinedBytes are used only when a new
        /// row is created, so an existing parameter keeps its stored values.
        /// </summary>
        public static CanbusParameter getOrAddCanbusParameter(int classId, string name,
            string unitSymbol, string undefinedBytes, ILogger logger)
        {

            CoreContext c = new CoreContext();

            CanbusParameter cbp = c.CanbusParameters.Where(cp => cp.class_id == classId).ToList().FirstOrDefault();
            if (cbp == null)
            {
                cbp = new CanbusParameter();
                cbp.class_id = classId;
                cbp.name = name;
                cbp.unit_symbol = unitSymbol;
                cbp.undefined_bytes = undefinedBytes;
                cbp.created_at = DateTime.Now;
                cbp.updated_at = DateTime.Now;
                c.CanbusParameters.Add(cbp);
                c.SaveChanges();
                if (logger != null)
                {
                    logger.Info("CanbusParameter Added: " + cbp.id);
                    logger.Info(cbp.name);
                    logger.Info(cbp.class_id);
                }
            }

            return cbp;
        }

        /// <summary>
        /// Inserts one detail row. cr and cp must already be saved, since their ids become the
        /// foreign keys.
        /// </summary>
        public static CanbusReportDetail addCanbusReportDetail(CanbusReport cr, CanbusParameter cp, 
            double value, int deviceId, DateTime? reportDate, ILogger logger)
        {
            CoreContext c = new CoreContext();
            CanbusReportDetail crd = new CanbusReportDetail();
            crd.canbus_report_id = cr.id;
            crd.canbus_parameter_id = cp.id;
            crd.canbus_value = value;
            crd.device_id = deviceId;
            crd.report_date = reportDate;
            
            c.CanbusReportDetails.Add(crd);
            c.SaveChanges();
            if (logger != null) {
                logger.Info("CanbusReportDetails Added: " + crd.id);
            }
            return crd;
        }

        public static void updateOutboundSMS(int outboundSmsId, int status) {
            updateOutboundSMS(outboundSmsId, status, null);
        }

        /// <summary>
        /// Overwrites both Status and DateSent. The two-argument overload passes null, so it sets
        /// DateSent to null.
        /// </summary>
        public static void updateOutboundSMS(int outboundSmsId, int status, DateTime? dateSent) {

            CoreContext c = new CoreContext();
            OutboundSMS outboundSMS = c.OutboundSMS.Where(o => o.Msg_ID == outboundSmsId).FirstOrDefault();
            outboundSMS.Status = status;
            outboundSMS.DateSent = dateSent;

            c.SaveChanges();
        }

        public static IList<Zone> getZonesForDeviceId(int deviceId) {
            IList<Zone> zones = null;
            using (CoreContext cc = new CoreContext()) {                            
                // Cross-joins zones with zone-device rows and keeps the pairs for this device,
                // dropping deleted zones (a null Deleted counts as not deleted). ZonePoints are
                // included so they are loaded before the context is disposed. Duplicate link rows
                // would return a zone more than once.
                zones = cc.Zones.SelectMany(z => cc.ZoneDevices, (z,d) => new { z, d })
                 .Where(h => h.d.DeviceID == deviceId && h.d.ZoneID == h.z.ID && (h.z.Deleted == null || !h.z.Deleted.Value))
                 .Select(h => h.z)
                 .Include(z => z.ZonePoints)
                 .ToList();
            }
            return zones;
        }

        public static RL_Zone_LocationReport_Transaction getLastZoneLocationReportTransaction(int deviceId, int zoneId) 
        {
            RL_Zone_LocationReport_Transaction zlrt = null;
            using (CoreContext cc = new CoreContext())
            {                               
                // Returns the newest transaction for this zone and device by TransactionDateTime,
                // or null if there is none.
                zlrt = cc.ZoneLocationReportTransactions
                    .Cast<RL_Zone_LocationReport_Transaction>()
                    .Where(t => t.ZoneID == zoneId && t.DevID == deviceId)
                    .OrderByDescending(t => t.TransactionDateTime)
                    .FirstOrDefault();
            }
            return zlrt;
        }


        public static IList<CustomLandmark> getCustomLandmarksForDeviceId(int deviceId)
        {
            IList<CustomLandmark> cs = null;
            using (CoreContext cc = new CoreContext())
            {                            
                // Same join pattern as getZonesForDeviceId, using the landmark-device link table.
                cs = cc.CustomLandmarks
                    .SelectMany(c => cc.RL_CustomLandmark_Devices, (c, d) => new { c, d })
                     .Where(h => h.d.Device_ID == deviceId && h.d.LD_ID == h.c.ID)
                     .Select(h => h.c)
                     .ToList();
            }
            return cs;
        }

        /// <summary>
        /// Scans every landmark linked to the device for the smallest GetDistanceTo value. The
        /// first landmark always seeds the minimum because custLandmark starts null. With distances
        /// 500, 200 and 12000, the 200 one is kept; on ties the earlier landmark stays.
        /// </summary>
        public static CustomLandmark getClosestCustomLandmark(int deviceId, double latitude, double longitude)
        {
            CustomLandmark custLandmark = null;
            IList<CustomLandmark> customLandmarks = getCustomLandmarksForDeviceId(deviceId);
            double tempDistance = 0;
            foreach(CustomLandmark c in customLandmarks)
            {
                double distance = c.GetDistanceTo(latitude, longitude);
                if (distance < tempDistance || custLandmark == null)
                {
                    tempDistance = distance;
                    custLandmark = c;
                }
            }
            // Returns null when the nearest landmark is more than 10000 away. With no landmarks,
            // tempDistance stays 0 and custLandmark stays null, so null is returned as well.
            if (tempDistance > 10000)
            {
                return null;
            }

            return custLandmark;
        }

        /// <summary>
        /// Changes lr.MainReportCore in memory and saves nothing. The caller must persist the
        /// report if the landmark text is to be kept.
        /// </summary>
        public static void resolveLandmark(Device device, LocationReport lr)
        {
            if (lr == null || lr.MainReportCore == null)
            {
                return;
            }
            MainReport mr = lr.MainReportCore;
            double lat = Convert.ToDouble(mr.Latitude);
            double lng = Convert.ToDouble(mr.Longitude);
            CustomLandmark customLandmark = getClosestCustomLandmark(device.ID, lat, lng);
            if (customLandmark != null)
            {
                // The distance is recomputed for the chosen landmark, which is the same value the
                // search found.
                double distance = customLandmark.GetDistanceTo(lat, lng);
                String bearing = customLandmark.GetDirectionBearing(lat, lng);
                // Above 10 the report gets "of Name", the distance rounded to a whole number, and
                // the bearing; 10.4 gives Distance 10. At 10 or below it gets "at Name", and
                // Distance and Bearing are left unchanged.
                if (distance > 10)
                {
                    mr.Landmark = String.Format("of {0}",
                        customLandmark.PlaceName);
                    mr.Distance = Math.Round(distance, 0);
                    mr.Bearing = bearing;
                    return;
                }
                else
                {
                    mr.Landmark = String.Format("at {0}",
                        customLandmark.PlaceName);
                    return;
                }
            }
        }

        /// <summary>
        /// Matches the exact ID whether or not the device is enabled. logger is used without a null
        /// check whenever the device is found.
        /// </summary>
        public static Device updateDevice(int deviceId, String imei, ILogger logger)
        {
            Device device = null;
            using (CoreContext c = new CoreContext())
            {
                device = c.Devices.Where(d => d.ID == deviceId).ToList().FirstOrDefault();
                if (device != null)
                {
                    device.IMEI = imei;
                    c.SaveChanges();
                    logger.Info("Device Updated: " + device.ID);
                }
            }

            return device;
        }

        /// <summary>
        /// Same lookup as updateDevice. The three vehicle fields are replaced, and a null argument
        /// overwrites the stored value.
        /// </summary>
        public static Device updateDeviceVehicleData(
            int deviceId, 
            String vin,
            String supportedMask, 
            String brandModel, 
            ILogger logger)
        {
            Device device = null;
            using (CoreContext c = new CoreContext())
            {
                device = c.Devices.Where(d => d.ID == deviceId).ToList().FirstOrDefault();
                if (device != null)
                {
                    device.vehicle_identification_number = vin;
                    device.undefined_data_supported_mask_bytes = supportedMask;
                    device.undefined_brand_model_bytes = brandModel;
                    c.SaveChanges();
                    logger.Info("Device Updated: " + device.ID);
                }
            }

            return device;
        }

        /// <summary>
        /// Marks the report with DeleteFlag instead of removing the row. Returns the entity, or
        /// null if no report has that ID.
        /// </summary>
        public static LocationReport softDeleteLocationReport(long id)
        {
            LocationReport lr;
            using (CoreContext c = new CoreContext())
            {
                lr = c.LocationReports
                    .Cast<LocationReport>()
                    .Where(l => l.ID == id)
                    .FirstOrDefault();
                if (lr != null)
                {
                    lr.DeleteFlag = true;
                    c.SaveChanges();
                }
                
            }
            return lr;
        }

        /// <summary>
        /// For each zone of the device, compares the report against the zone's latest transaction
        /// and returns the zone reports saved along the way. A zone whose EType is the default
        /// watches both entering and leaving.
        /// </summary>
        public static List<LocationReport> processZoneChecking(Device device, LocationReport lr, ILogger logger)
        {
            List<LocationReport> listReport = new List<LocationReport>();
            foreach(Zone z in getZonesForDeviceId(device.ID))
            {
                RL_Zone_LocationReport_Transaction lastZlrt = getLastZoneLocationReportTransaction(device.ID, z.ID);

                MainReport mainReport = lr.MainReportCore;
                if (lastZlrt != null)
                {
                    // A report older than the last transaction arrived out of order and is ignored
                    // for this zone; an equal timestamp is still processed.
                    if (lastZlrt.TransactionDateTime > lr.DateTime_Actual)
                    {
                        continue;
                    }
                }

                // A null result means the position could not be classified, and the zone is
                // skipped.
                bool? isInside = z.IsInside(mainReport.Latitude, mainReport.Longitude);
                if (isInside != null)
                {
                    if ((isInside.Value == true) &&
                        (z.EType == default(EZoneType) || z.EType == EZoneType.In))
                    {

                        // A repeated inside position does nothing; only a change from no
                        // transaction or a non-In state produces an In.
                        if (lastZlrt != null && lastZlrt.EType == EZoneType.In)
                        {
                            continue;
                        }
                        // The transaction is saved before the derived report and records the
                        // source report's ID, not the generated one.
                        generateZoneLocationReportTransaction(device, lr, z, EZoneType.In);
                        listReport.Add(generateZoneReport(device, lr, EZoneType.In, logger));
                    }
                    else if ((isInside.Value == false) &&
                        (z.EType == default(EZoneType) || z.EType == EZoneType.Out))
                    {
                        // With no earlier transaction, a position outside the zone records an Out
                        // straight away. For example, if the last transaction was In and the
                        // device is now outside a default zone, an Out transaction and report are
                        // saved.
                        if (lastZlrt == null || lastZlrt.EType != EZoneType.Out)
                        {
                            generateZoneLocationReportTransaction(device, lr, z, EZoneType.Out);
                            listReport.Add(generateZoneReport(device, lr, EZoneType.Out, logger));
                        }
                    }
                }
            }
            return listReport;
        }

        /// <summary>
        /// Records a zone state change for the device, timed by the source report's
        /// DateTime_Actual, so later calls compare against it.
        /// </summary>
        public static void generateZoneLocationReportTransaction(Device device, LocationReport lr,
            Zone zone, EZoneType zoneType)
        {
            using (CoreContext c = new CoreContext())
            {
                RL_Zone_LocationReport_Transaction zlrt = new RL_Zone_LocationReport_Transaction();
                zlrt.ZoneID = zone.ID;
                zlrt.DevID = device.ID;
                zlrt.ZoneType = (int)zoneType;
                zlrt.TransactionDateTime = lr.DateTime_Actual;
                zlrt.ReportID = lr.ID;
                c.Add(zlrt);
                c.SaveChanges();
            }
        }

        /// <summary>
        /// Builds a new report from the source's timing, position, speed and direction, with Type
        /// 68 for In and 69 for Out. The report and its new MainReport are saved in one
        /// SaveChanges, which also assigns lr.ID for the log. logger must not be null.
        /// </summary>
        public static LocationReport generateZoneReport(Device device, LocationReport lrSource, 
            EZoneType zoneType, ILogger logger)
        {
            LocationReport lr;
            using (CoreContext c = new CoreContext())
            {
                String zoneString = zoneType == EZoneType.In ? "Zone In" : "Zone Out";
                int type = zoneType == EZoneType.In ? 68 : 69;
                lr = new LocationReport();
                MainReport mr = new MainReport();

                lr.Device_ID = lrSource.Device_ID;
                lr.Generated_Utc = lrSource.Generated_Utc;
                lr.DateTime_Actual = lrSource.DateTime_Actual;
                lr.DateTime_Received = lrSource.DateTime_Received;
                lr.IsOldPositionFlag = lrSource.IsOldPositionFlag;
                lr.Generated_Utc = lrSource.Generated_Utc;
                lr.HeaderString = zoneString;
                lr.Type = type;

                mr.Latitude = lrSource.MainReportCore.Latitude;
                mr.Longitude = lrSource.MainReportCore.Longitude;
                mr.Speed = lrSource.MainReportCore.Speed;
                mr.Direction = lrSource.MainReportCore.Direction;
                mr.Generated_Utc = lr.Generated_Utc;
                lr.MainReportCore = mr;
                
                c.Add(lr);
                c.SaveChanges();

                logger.Info(String.Format("Zone Report Processed: {0}", lr.ID));
            }
            return lr;
        }

        /// <summary>
        /// The limit defaults to 100 unless the control center returns a value. Returns the saved
        /// speeding report, or null when no speeding report is created.
        /// </summary>
        public static LocationReport processSpeedCheck(Device device, LocationReport lr, ILogger logger)
        {
            ControlCenter cc = device.GetControlCenter();
            double speedLimit = 100;
            if (cc != null)
            {
                double? value = cc.GetSpeedValue();
                if (value != null)
                {
                    speedLimit = value.Value;
                }
            }
            LocationReport earlierLocationReport;
            MainReport earlierLocationReportMainReport;
            double? earlierLocationReportSpeed;
            
            using (CoreContext c = new CoreContext())
            {
                // Finds the latest type-12 report of the same device at or before this one's time,
                // excluding this report itself.
                earlierLocationReport = c.LocationReports
                    .Where(l => l.Device_ID == device.ID 
                        && l.DateTime_Actual <= lr.DateTime_Actual 
                        && l.Type == 12 && l.ID != lr.ID)
                    .OrderByDescending(x => x.DateTime_Actual)
                    .FirstOrDefault();
                if (earlierLocationReport != null)
                {
                    // The main report is loaded explicitly because the query does not include the
                    // navigation.
                    c.Entry(earlierLocationReport).Reference(m => m.MainReportCore).Load();
                    earlierLocationReportMainReport = earlierLocationReport.MainReportCore;
                    if (earlierLocationReportMainReport != null)
                    {
                        // Speeds are divided by 1000 before being compared with the limit. A null
                        // Speed gives a null result, which never exceeds the limit, so it does not
                        // suppress anything.
                        earlierLocationReportSpeed = earlierLocationReportMainReport.Speed / 1000;
                        // Already did speed limit detection
                        if (earlierLocationReportSpeed > speedLimit)
                        {
                            // Returns null when the earlier report was already over the limit, so
                            // a continuing run of speeding produces no new report. With limit 100,
                            // an earlier speed of 120000 gives 120 and suppresses; 95000 gives 95
                            // and does not.
                            return null;
                        }
                    }
                }
                
            }
            LocationReport speedLimitDetectedReport = null;
            MainReport mr = lr.MainReportCore;
            if (mr == null)
            {
                return null;
            }

            // A missing speed counts as 0, so it never triggers a report.
            double speed = mr.Speed ?? 0;
            // Uses >= here, while the earlier check uses >. At limit 100, a current speed of
            // 100000 triggers, but an earlier speed of exactly 100000 does not suppress.
            if (speed / 1000 >= speedLimit)
            {
                speedLimitDetectedReport = new LocationReport();

                MainReport speedLimitDetectedMainReport = new MainReport();


                speedLimitDetectedReport.Device_ID = lr.Device_ID;
                speedLimitDetectedReport.Generated_Utc = lr.Generated_Utc;
                speedLimitDetectedReport.DateTime_Actual = lr.DateTime_Actual;
                speedLimitDetectedReport.DateTime_Received = lr.DateTime_Received;
                speedLimitDetectedReport.IsOldPositionFlag = lr.IsOldPositionFlag;
                speedLimitDetectedReport.Generated_Utc = lr.Generated_Utc;
                speedLimitDetectedReport.HeaderString = "Speed limit detected";
                // Type 10 marks the derived speeding report; position and timing are copied from
                // the incoming report.
                speedLimitDetectedReport.Type = 10;

                speedLimitDetectedMainReport.Latitude = mr.Latitude;
                speedLimitDetectedMainReport.Longitude = mr.Longitude;
                speedLimitDetectedMainReport.Speed = mr.Speed;
                speedLimitDetectedMainReport.Direction = mr.Direction;
                speedLimitDetectedMainReport.Generated_Utc = lr.Generated_Utc;
                speedLimitDetectedReport.MainReportCore = speedLimitDetectedMainReport;

                using (CoreContext c = new CoreContext())
                {
                    c.Add(speedLimitDetectedReport);
                    c.SaveChanges();

                    logger.Info(String.Format("Speeding Report Processed: {0}", speedLimitDetectedReport.ID));
                }
            }
            
            return speedLimitDetectedReport;
        }

        /// <summary>
        /// Creates or updates by exact IMEI. A new modem is saved inactive with the given port; an
        /// existing one only has its Port replaced.
        /// </summary>
        public static void checkModemExists(String imei, String port, bool active)
        {
            using (CoreContext c = new CoreContext())
            {
                Modem modem = c.Modems.Where(m => m.IMEI == imei).ToList().FirstOrDefault();

                if (modem == null)
                {
                    modem = new Modem();
                    modem.IMEI = imei;
                    modem.Port = port;
                    modem.Active = false;
                    c.Add(modem);
                    c.SaveChanges();
                }
                else
                {
                    modem.Port = port;
                    c.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Returns the most recent code by created_at for the device, or null.
        /// </summary>
        public static ObdDtc getLastObdDtc(int deviceId)
        {
            ObdDtc dtc = null;
            using (CoreContext cc = new CoreContext())
            {
                dtc = cc.ObdDtc
                    .Where(o => o.device_id == deviceId)
                    .OrderByDescending(x => x.created_at)
                    .FirstOrDefault();
            }
            return dtc;
        }

        /// <summary>
        /// Matches the exact ID among enabled devices and returns null if none is found. Otherwise
        /// the protocol is saved and the tracked device is returned.
        /// </summary>
        public static Device setDeviceProtocol(int deviceId, string protocol)
        {
            CoreContext c = new CoreContext();
            Device device = c.Devices.Where(d => d.ID == deviceId && (d.Enabled == null || d.Enabled.Value)).FirstOrDefault();
            if (device == null)
            {
                return null;
            }
            
            device.protocol = protocol;
            c.SaveChanges();
            return device;
        }

    }
}
