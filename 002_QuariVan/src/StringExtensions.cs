namespace QuariVan;

public static class StringExtensions
{
    /// <summary>
    /// The IMEI as stored for the device type; see Helper.getFormattedImei.
    /// </summary>
    public static string getFormattedImei(this string imei, EDeviceType deviceType)
    {
        return Helper.getFormattedImei(imei, deviceType);
    }
}
