/*
 * Declares a JimiProcessedData subtype that adds only an empty constructor.
 */
using System.Collections.Concurrent;

namespace QuariVan;

public class G900LSProcessedData : JimiProcessedData
{
    public G900LSProcessedData()
    {
    }
}
