/*
 * Passes the modem existence check straight through to the database helper.
 */
namespace QuariVan
{
    public class ModemRepository : IModemRepository
    {

        public void checkModemExists(string imei, string port, bool active)
        {
            DbHelper.checkModemExists(imei, port, active);
        }
    }
}
