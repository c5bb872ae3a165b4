/*
 * Turns queued C32 messages into saved and published location reports. ProcessAsync looks up the
 * device by IMEI, decodes the payload with C32Processor, and routes on the protocol number.
 * Protocol 0x12 builds one location report and runs it through the trip and distance checks.
 * Protocol 0x13 yields a battery report only when the voltage level differs from the cached one.
 * The logger, message queue and local cache are inherited TMService fields that the constructor
 * fills in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Extensions.Configuration;

using QuariVan.EF;
using QuariVan.EFCache;

using LocationReport = QuariVan.EF.LocationReport;

namespace QuariVan
{
    internal sealed class C32ProcessorWorker : TMService
    {
        private C32Processor _c32Processor;
        private IDeviceRepository _deviceRepository;
        private ILocationReportRepository _locationReportRepository;

        private const string UTC_TIME_ZONE = "Etc/UTC";
        /// <summary>
        /// Compared against speed after the ×1000 scaling in processLocationData. A raw speed byte
        /// of 1 gives 1000 and counts as not moving, while 2 gives 2000 and counts as moving.
        /// </summary>
        private const double MIN_SPEED_FOR_MOVING = 1000;

        public C32ProcessorWorker(
            IConfiguration config,
            ILoggerFactory loggerFactory,
            IDeviceRepository deviceRepository,
            IMQ mq,
            ILocationReportRepository locationReportRepository,
            ICache cache) : base(config)
        {
            _logger = loggerFactory.getLogger(this);
            _c32Processor = new C32Processor(loggerFactory);
            _deviceRepository = deviceRepository;
            _mq = mq;
            _locationReportRepository = locationReportRepository;
            _localCache = cache;
        }

        /// <summary>
        /// This is the handler given to the ingress queue. Work is synchronous and the returned
        /// task is already complete, so an exception from process is thrown from the call itself
        /// rather than through the task.
        /// </summary>
        public Task ProcessAsync(C32IngressMessage item)
        {
            process(item);
            return Task.CompletedTask;
        }

        private void process(C32IngressMessage item)
        {
            // A null device ends processing, so nothing is decoded or saved for that IMEI.
            var device = _deviceRepository.getOrAddDeviceIfAutoAdd(item.Imei, EDeviceType.C32);
            if (device == null)
            {
                return;
            }

            // The wrapper is built with no client because only the payload bytes are needed. The
            // cast expects Process to return C32ProcessedData for C32 input.
            var receivedData = new C32ReceivedData(null, item.Data);
            var processed = (C32ProcessedData)_c32Processor.Process(receivedData);
            processData(processed, device);
        }

        private void processData(C32ProcessedData processed, QuariVan.EF.Device device)
        {
            // Stays null for any protocol number other than 0x12, which skips the
            // check-and-publish step below.
            List<QuariVan.EF.LocationReport> lrs = null;

            if (processed.ProtocolNumber == 0x12)
            {
                lrs = processLocationData(processed, device);
            }

            if (lrs != null && lrs.Count > 0)
            {
                // Runs before publishing because deviceReportCheck may append a trip report to
                // lrs, which then goes out together with the location report.
                deviceReportCheck(device, lrs);
                publishLocationReports(device, lrs);
            }

            // 0x13 is handled apart from the location path, and its battery report is published in
            // a list of its own.
            if (processed.ProtocolNumber == 0x13)
            {
                var batteryReport = saveInternalBatteryReport(processed, device);
                if (batteryReport != null)
                {
                    publishLocationReports(device, new List<QuariVan.EF.LocationReport> { batteryReport });
                }
            }
        }

        private List<QuariVan.EF.LocationReport> processLocationData(C32ProcessedData processed, QuariVan.EF.Device device)
        {
            var reports = new List<QuariVan.EF.LocationReport>();

            var lr = new LocationReport();
            lr.Device_ID = device.ID;
            lr.DateTime_Received = DateTime.UtcNow;
            lr.Generated_Utc = processed.Get<DateTime>("ReportDate");
            // DateTime_Actual is the device's report time converted into the device's time zone by
            // Helper.ConvertUtcToLocal.
            lr.DateTime_Actual = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value, device.TimeZone, UTC_TIME_ZONE);

            var mr = new MainReport();
            // Any speed at or below MIN_SPEED_FOR_MOVING is stored as null rather than as a
            // number.
            var kph = processed.Get<byte>("speed") * 1000;
            mr.Speed = (kph > MIN_SPEED_FOR_MOVING) ? (double?)kph : null;
            mr.Latitude = processed.Get<double>("Latitude").ToString();
            mr.Longitude = processed.Get<double>("Longitude").ToString();
            var direction = processed.Get<double>("AngleDirection");
            // The angle is truncated to an int before it is mapped to a direction word, so 359.9
            // becomes 359.
            mr.Direction = Helper.degreeToDirection((int)direction);

            // A report without a GPS fix is flagged as an old position.
            lr.IsOldPositionFlag = !processed.Get<bool>("HasGpsPosition");
            lr.MainReportCore = mr;

            System.Console.WriteLine("Type");
            // Type precedence is Moving when speed exceeds the threshold. Otherwise it is Stopped
            // when the device has a start location, and Parked when it has none.
            if (mr.Speed.HasValue && mr.Speed.Value > MIN_SPEED_FOR_MOVING)
            {
                System.Console.WriteLine("Type Moving");
                lr.Type = (int)LocationReportEnumType.Moving;
            }
            else if (hasStartLocation(device.ID))
            {
                System.Console.WriteLine("Type Stopped");
                lr.Type = (int)LocationReportEnumType.Stopped;
            }
            else
            {
                System.Console.WriteLine("Type Parked");
                lr.Type = (int)LocationReportEnumType.Parked;
            }

            _locationReportRepository.save(lr);
            reports.Add(lr);
            return reports;
        }

        private QuariVan.EF.LocationReport saveInternalBatteryReport(C32ProcessedData processed, QuariVan.EF.Device device)
        {
            // Returns null when the message has no VoltageLevel byte or the level matches the
            // cached one, so nothing is saved or published.
            if (!processed.HasProperty<byte>("VoltageLevel"))
            {
                return null;
            }

            var voltage = processed.Get<byte>("VoltageLevel");
            if (!InternalBatteryReport.HasChanged(_localCache, device, voltage.ToString()))
            {
                return null;
            }

            // The status text gives the level out of 6; for example, a level of 4 gives "Status:
            // Voltage Level: 4/6".
            var lr = InternalBatteryReport.Create(
                device,
                DateTime.UtcNow,
                UTC_TIME_ZONE,
                string.Format("Status: Voltage Level: {0}/6", voltage),
                InternalBatteryReport.VoltageLevelData(voltage, false));

            _locationReportRepository.save(lr);
            return lr;
        }

        /// <summary>
        /// Only the first report in lrs is checked. If the device already has a start location,
        /// distance, idle time, speed total and max speed run in that order, then a trip report may
        /// be made and appended to lrs. Otherwise the start location check runs instead. The
        /// last-reports check runs in both cases.
        /// </summary>
        private void deviceReportCheck(QuariVan.EF.Device device, List<QuariVan.EF.LocationReport> lrs)
        {
            LocationReport lrRef = null;

            lrRef = lrs.FirstOrDefault();

            if (lrRef != null && hasStartLocation(lrRef.Device_ID))
            {
                doComputeDistanceFromLastLocationReport(lrRef);
                doComputeIdleTimeFromLastLocationReport(lrRef);
                doComputeTotalSpeed(lrRef);
                doCheckMaxSpeed(lrRef);

                // The trip check is given local DateTime.Now, not the report's own time.
                var lr = doCheckAndUpdateTripReport(device, lrRef, DateTime.Now);

                if (lr != null)
                {
                    lrs.Add(lr);
                }
            }
            else if (lrRef != null)
            {
                doCheckStartLocation(lrRef);
            }

            if (lrRef != null)
                doCheckLastReports(lrRef);
        }
    }
}
