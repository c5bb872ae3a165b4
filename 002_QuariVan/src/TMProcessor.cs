using System.Collections.Concurrent;

namespace QuariVan
{
    /// <summary>
    /// Base for per-protocol processors that turn one received chunk into DraleVik.
    /// </summary>
    public abstract class TMProcessor
    {
        public abstract DraleVik Process(TMClientReceivedData data);
    }
}
