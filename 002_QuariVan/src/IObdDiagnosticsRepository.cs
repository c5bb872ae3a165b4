/*
 * Contract for persisting one ObdDiagnostics record through a save method that returns nothing.
 */
using QuariVan.EF;

namespace QuariVan
{
    public interface IObdDiagnosticsRepository
    {      
        void save(ObdDiagnostics obd);
    }
}
