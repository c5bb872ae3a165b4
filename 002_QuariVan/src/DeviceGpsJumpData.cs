/*
 * Plain record of a device ID, optional position and time, a report count and a flag.
 */
namespace QuariVan;

public class DeviceGpsJumpData
{
    public int DeviceId;
    public decimal? Latitude;
    public decimal? Longitude;
    public DateTime? Timestamp;
    public uint CountReportsValidCoords;
    public bool IsStableCoords;
}
