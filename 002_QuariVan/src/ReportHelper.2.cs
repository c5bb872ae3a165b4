/*
 * Static geographic helpers: inclusive range checks for latitude (-90 to 90) and longitude (-180
 * to 180) in degrees, and a haversine great-circle distance.
 */
namespace QuariVan;

public class ReportHelper
{
    public static bool IsValidLatitude(decimal latitude)
    {
        return latitude >= -90 && latitude <= 90;
    }

    public static bool IsValidLongitude(decimal longitude)
    {
        return longitude >= -180 && longitude <= 180;
    }
    
    public static double ConvertDegreesToRadians(double degrees)
    {
        double radians = (Math.PI / 180) * degrees;
        return radians;
    }
    
    // https://www.topcoder.com/thrive/articles/Geolocation%20Distance
    public static double HaversineGreatCircleDistance(
        double latitudeFrom, 
        double longitudeFrom, 
        double latitudeTo, 
        double longitudeTo, 
        double earthRadius = 6371)
    {
    
        var latFrom = ConvertDegreesToRadians(latitudeFrom);
        var lonFrom = ConvertDegreesToRadians(longitudeFrom);
        var latTo = ConvertDegreesToRadians(latitudeTo);
        var lonTo = ConvertDegreesToRadians(longitudeTo);
    
        var latDelta = latTo - latFrom;
        var lonDelta = lonTo - lonFrom;
 
        // Haversine central angle in radians. The distance comes out in the unit of earthRadius,
        // so the default 6371 gives kilometres. Example: from 0,0 to 1,0 the angle is about
        // 0.017453, and times 6371 that is about 111.19.
        var angle = 2 * Math.Asin(Math.Sqrt(Math.Pow(Math.Sin(latDelta / 2), 2) +
                                            Math.Cos(latFrom) * Math.Cos(latTo) * Math.Pow(Math.Sin(lonDelta / 2), 2)));
        return angle * earthRadius;
    }
}
