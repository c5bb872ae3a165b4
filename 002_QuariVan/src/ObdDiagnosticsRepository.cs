/*
 * Inserts one OBD diagnostics record per call, using a fresh database context that is disposed
 * after saving.
 */
using NLog;
using NodaTime;
using QuariVan.EF;

namespace QuariVan
{
    public class ObdDiagnosticsRepository : IObdDiagnosticsRepository
    {
        public void save(ObdDiagnostics obd)
        {
            using (CoreContext ctx = new CoreContext())
            {
                ctx.Add(obd);

                ctx.SaveChanges();
            }
        }
    }
}
