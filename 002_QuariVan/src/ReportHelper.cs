using System;

namespace QuariVan
{
    public class ReportHelper
    {
        /// <summary>
        /// Check is the latitude in the acceptable range.
        /// </summary>
        /// <param name="latitude"> latitude</param>
        /// <returns> true if acceptable</returns>
        public static bool IsValidLatitude(decimal latitude)
        {
            // Both bounds are inclusive: 90 and -90 pass, 90.0001 fails.
            return ((latitude >= -90) && (latitude <= 90)) ? true : false;
        }

        /// <summary>
        /// Check is the longitude in the acceptable range.
        /// </summary>
        /// <param name="longitude"> longitude</param>
        /// <returns> true if acceptable</returns>
        public static bool IsValidLongitude(decimal longitude)
        {
            // Also inclusive, so -180 and 180 both pass even though they are the same meridian.
            return ((longitude >= -180) && (longitude <= 180)) ? true : false;
        }


        /// <summary>
        /// Convert from degrees to radians.
        /// </summary>
        /// <param name="degrees"> angel in degrees</param>
        /// <returns> angel in radians</returns>
        public static double ConvertDegreesToRadians(double degrees) {
            // Example: 180 gives π, and 90 gives about 1.5708.
            return (Math.PI / 180) * degrees;
        }



        /// <summary>
        /// Calculates Haversine Great Circle Distance between GPS longitude and latitude points.
        /// </summary>
        /// <param name="latitudeFrom"> latitude 1</param>
        /// <param name="longitudeFrom"> longitude 1</param>
        /// <param name="latitudeTo"> latitude 2</param>
        /// <param name="longitudeTo"> longitude 2</param>
        /// <param name="earthRadius"> earth radius in kilometers</param>
        /// <returns> distance between points in the unit of earthRadius</returns>
        public static double HaversineGreatCircleDistance(double latitudeFrom, double longitudeFrom, double latitudeTo, double longitudeTo, double earthRadius = 6371) {

            double latitudeFromRadians = ConvertDegreesToRadians(latitudeFrom);
            double longitudeFromRadians = ConvertDegreesToRadians(longitudeFrom);
            double latitudeToRadians = ConvertDegreesToRadians(latitudeTo);
            double longitudeToRadians = ConvertDegreesToRadians(longitudeTo);

            double latitudeDelta = latitudeToRadians- latitudeFromRadians;
            double longitudeDelta = longitudeToRadians - longitudeFromRadians;

            // The result scales linearly with earthRadius, so 3959 gives miles. Example: points
            // one degree of latitude apart on one meridian give 6371 × π/180 ≈ 111.19 km.
            double value = 2 * Math.Asin(Math.Sqrt(
                    Math.Pow(Math.Sin(latitudeDelta / 2), 2)+Math.Cos(latitudeFromRadians)* Math.Cos(latitudeToRadians) * Math.Pow(Math.Sin(longitudeDelta / 2), 2)
                  )) * earthRadius;

            return value;
        }


    }

}
