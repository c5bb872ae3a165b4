/*
 * Declares saving an ObdDtc and fetching the last one for an integer device id.
 */
namespace QuariVan;

public interface IObdDtcRepository {
    void save(EF.ObdDtc obdDtc);
    EF.ObdDtc getLast(int deviceId);
}
