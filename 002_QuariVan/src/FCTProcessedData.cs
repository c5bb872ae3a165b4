namespace QuariVan;

/// <summary>
/// Adds no members to ProcessedData; it exists only as a separate type for this device family.
/// </summary>
public class FCTProcessedData : ProcessedData
{
    public FCTProcessedData()
    {
    }
}
