/*
 * Looks up the control center tied to a device ID, opening a short-lived CoreContext per call and
 * returning null when none matches.
 */
using System.Linq;
using QuariVan.EF;

namespace QuariVan
{
    public class ControlCenterRepository : IControlCenterRepository
    {
        public ControlCenter getByDeviceId(int deviceId)
        {
            ControlCenter result = null;
            using (var context = new CoreContext())
            {
                result = context.ControlCenters.Cast<ControlCenter>().Where((c) => c.device_id == deviceId).ToList().FirstOrDefault();
            }

            return result;
        }
    }
}
