/*
 * Declares a single check on a modem, given its IMEI, port and active flag.
 */
namespace QuariVan;

public interface IModemRepository {
    
    void checkModemExists(string imei, string port, bool active);
}
