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
            return ReportHelper.HaversineGreatCircleDistance(Latitude, Longitude, other.Latitude, other.Longitude, EARTH_RADIUS_METRES);
        }
    }
}
