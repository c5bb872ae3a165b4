/*
 * Inserts OBD trouble-code records in a fresh context per call and fetches a device's last record
 * through the database helper.
 */
using QuariVan.EF;

namespace QuariVan
{
    public class ObdDtcRepository : IObdDtcRepository
    {
        public void save(ObdDtc obdDtc)
        {
            using (CoreContext ctx = new CoreContext())
            {
                ctx.Add(obdDtc);

                ctx.SaveChanges();
            }
        }

        public ObdDtc getLast(int deviceId)
        {
            return DbHelper.getLastObdDtc(deviceId);
        }
    }
}
