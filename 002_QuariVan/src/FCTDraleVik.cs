namespace QuariVan;

/// <summary>
/// Adds no members to DraleVik; it exists only as a separate type for this device family.
/// </summary>
public class FCTDraleVik : DraleVik
{
    public FCTDraleVik()
    {
    }
}
