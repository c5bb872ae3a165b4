using System.Collections.Concurrent;

namespace QuariVan
{
    /// <summary>
    /// Base for per-protocol processors that turn one received chunk into ProcessedData.
    /// </summary>
    public abstract class TMProcessor
    {
        public abstract ProcessedData Process(TMClientReceivedData data);
    }
}
