using System;

namespace QuariVan
{
    /// <summary>
    /// A position in decimal degrees.
    /// </summary>
    public class GeoCoordinate
    {
        private const double EARTH_RADIUS_METRES = 6376500.0;

        public double Latitude { get; }
        public double Longitude { get; }

        public GeoCoordinate(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        /// <summary>
        /// Great-circle (haversine) distance in metres.
        /// </summary>
        public double GetDistanceTo(GeoCoordinate other)
        {
            double lat1 = Latitude * Math.PI / 180.0;
            double lat2 = other.Latitude * Math.PI / 180.0;
            double dLat = lat2 - lat1;
            double dLon = (other.Longitude - Longitude) * Math.PI / 180.0;

            double a = Math.Pow(Math.Sin(dLat / 2.0), 2.0) +
                       Math.Cos(lat1) * Math.Cos(lat2) * Math.Pow(Math.Sin(dLon / 2.0), 2.0);

            return EARTH_RADIUS_METRES * 2.0 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1.0 - a));
        }
    }
}
