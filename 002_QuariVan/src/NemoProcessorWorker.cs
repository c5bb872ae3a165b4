/*
 * Specializes FCTTMProcessorWorker for Nemo through two hooks that depend on each other.
 * interpretIoEvent relabels a report whose IO pin is input1 in the high state as an
 * aidDownloadFile report. onReportsProcessed then looks for that type and publishes a powered-on
 * status for the device. With no publisher supplied, reports are still relabelled but nothing is
 * published.
 */
#nullable enable

using Microsoft.Extensions.Configuration;
using System.Linq;
using QuariVan.EF;
using QuariVan.EFCache;

namespace QuariVan
{
    /// <summary>
    /// Ingress worker for the Nemo queue. Runs the standard protocol handling and,
    /// when a location aid request report is produced, publishes the powered-on
    /// connection status.
    /// </summary>
    internal sealed class NemoProcessorWorker : FCTTMProcessorWorker
    {
        private readonly IPublishConnectionStatus? _publishConnectionStatus;

        protected override EDeviceType DeviceType => EDeviceType.Nemo;

        public NemoProcessorWorker(IConfiguration config, ILocationReportRepository locationReportRepository,
                                    ICache localCache, IDeviceRepository deviceRepository,
                                    ITripReportCheckService? tripReportCheckService,
                                    IControlCenterRepository controlCenterRepository,
                                    ITramigoFwOtaManager pelvotraFwOtaManager,
                                    IMQ? mq, NLog.ILogger logger,
                                    IPublishConnectionStatus? publishConnectionStatus = null)
            : base(config, locationReportRepository, localCache, deviceRepository,
                   tripReportCheckService, controlCenterRepository, pelvotraFwOtaManager,
                   mq, logger)
        {
            _publishConnectionStatus = publishConnectionStatus;
        }

        /// <summary>
        /// Publishes the powered-on status for the first location aid request report.
        /// </summary>
        protected override void onReportsProcessed(Device device, List<LocationReport> reports, FCTTMReceivedData received)
        {
            if (_publishConnectionStatus == null)
                return;

            // Only the first matching report in a batch is published. A null list or null entries
            // are skipped rather than failing.
            LocationReport? aidReport = reports?.FirstOrDefault(r => r != null && r.Type == (int)EReportType.aidDownloadFile);
            if (aidReport != null)
                _publishConnectionStatus.PoweredOn(device, aidReport);
        }

        /// <summary>
        /// Turns an "input 1 on" event into a location aid request report.
        /// </summary>
        protected override void interpretIoEvent(LocationReport lr)
        {
            ExtendedReport? ex = lr.ExtendedReportCore;
            if (ex == null) return;

            var properties = ex.GetDataObject();
            string? ioPin = properties["IoPin"]?.ToString();
            string? ioPinState = properties["IoPinState"]?.ToString();

            // Both matches ignore case, so "Input1" with "TRUE" qualifies. Any other pin or state
            // leaves the report unchanged.
            bool isInput1 = string.Equals(ioPin, "input1", StringComparison.OrdinalIgnoreCase);
            bool isHigh = string.Equals(ioPinState, "true", StringComparison.OrdinalIgnoreCase);

            if (isInput1 && isHigh)
            {
                lr.HeaderString = "Location aid request";
                lr.Type = (int)EReportType.aidDownloadFile;
                // The relabelled report always leaves with DeleteFlag false, whatever value it had
                // before.
                lr.DeleteFlag = false;
            }
        }
    }
}
