/*
 * Adapts the shared FCTTM processing to Nemo devices. interpretIoEvent relabels an input-1-on IO
 * event as a Powered On report of type 80, and onReportsProcessed then finds the first such report
 * and publishes a powered-on status for it. That publish happens only when a connection-status
 * publisher was passed to the constructor: NemoWorkerService passes one and NemoService passes
 * null.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using QuariVan.EF;
using QuariVan.EFCache;

namespace QuariVan
{
    // Nemo dialect of the shared processing core: the IO power-on interpretation and the
    // powered-on ConnectionStatus publish.
    internal sealed class NemoProcessorWorker : FCTTMProcessorWorker
    {
        /// <summary>
        /// Optional; when it is null, onReportsProcessed returns without doing anything.
        /// </summary>
        private readonly IPublishConnectionStatus _publishConnectionStatus;

        protected override EDeviceType DeviceType
        {
            get
            {
                return EDeviceType.Nemo;
            }
        }

        public NemoProcessorWorker(Microsoft.Extensions.Configuration.IConfiguration config,
            ILocationReportRepository locationReportRepository,
            QuariVan.EFCache.ICache localCache,
            IDeviceRepository deviceRepository,
            ITripReportCheckService tripReportCheckService,
            IControlCenterRepository controlCenterRepository,
            IPelvotraFwOtaManager pelvotraFwOtaManager,
            IMQ mq,
            NLog.ILogger logger,
            TMShared.IPublishConnectionStatus publishConnectionStatus = null)
            : base(config, locationReportRepository, localCache, deviceRepository,
                tripReportCheckService, controlCenterRepository, pelvotraFwOtaManager, mq, logger)
        {
            _publishConnectionStatus = publishConnectionStatus;
        }

        /// <summary>
        /// Takes the first report of type 80 and skips null entries. A null list, or a list with no
        /// such report, publishes nothing.
        /// </summary>
        protected override void onReportsProcessed(Device device,
            List<LocationReport> reports, FCTTMReceivedData received)
        {
            if (_publishConnectionStatus == null)
            {
                return;
            }
            // powered-on, from the interpreted IO event
            var powerOnReport = reports == null ? null : reports.FirstOrDefault(r => r != null && r.Type == 80);
            if (powerOnReport != null)
            {
                _publishConnectionStatus.PoweredOn(device, powerOnReport);
            }
        }

        // Nemo reports a power-on as an input-1 IO event; interpret it into the
        // powered-on header/type report.
        protected override void interpretIoEvent(LocationReport lr)
        {
            // Reports without extended data are left unchanged.
            var er = lr.ExtendedReportCore;
            if (er == null)
            {
                return;
            }
            var data = er.GetDataObject();
            // input 1 is the power source ("powered on") event
            var isInput1 = (data["IoPin"]?.ToString().ToLower() == "input1");
            // Both values are compared as lower-case text, so Input1 and True also match.
            var inputOn = (data["IoPinState"]?.ToString().ToLower() == "true");
            if (isInput1 && inputOn)
            {
                lr.HeaderString = "Powered On";
                lr.Type = 80;
                lr.DeleteFlag = false;
            }
        }
    }
}
