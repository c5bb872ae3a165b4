/*
 * Records one CAN bus report detail by passing the report, parameter, value, device ID and
 * optional report date to DbHelper.addCanbusReportDetail, with a logger built once per repository.
 */
using System;
using QuariVan.EF;

namespace QuariVan
{
    public class CanbusReportDetailRepository : ICanbusReportDetailRepository
    {
        NLog.ILogger _logger;

        public CanbusReportDetailRepository(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.getLogger(this);
        }

        public CanbusReportDetail addCanbusReportDetail(CanbusReport cr, CanbusParameter cp, double value, int deviceId, DateTime? reportDate)
        {
            return DbHelper.addCanbusReportDetail(cr, cp, value, deviceId, reportDate, _logger);
        }
    }
}
