/*
 * Contract for recording one numeric value of a CanbusParameter under a CanbusReport, tied to a
 * device id and an optional report date.
 */
namespace QuariVan
{
    public interface ICanbusReportDetailRepository
    {
        QuariVan.EF.CanbusReportDetail addCanbusReportDetail(QuariVan.EF.CanbusReport cr, QuariVan.EF.CanbusParameter cp, double value,int deviceId,DateTime? reportDate);      
    }
}
