/*
 * Declares a single operation that saves an ObdDiagnostics entity.
 */
using QuariVan.EF;

namespace QuariVan;

public interface IObdDiagnosticsRepository {
    void save(ObdDiagnostics obd);
}
