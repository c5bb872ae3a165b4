/*
 * Processed data extended with nullable FW, DeviceId and Length strings.
 */
namespace QuariVan;

public class TKStarProcessedData:ProcessedData
{
    public string? FW;
    public string? DeviceId;
    public string? Length;
}
