/*
 * Contract for checking a modem record by IMEI, port and active flag; nothing is returned.
 */
namespace QuariVan
{
    public interface IModemRepository
    {
        void checkModemExists(string imei, string port, bool active);
    }
}
