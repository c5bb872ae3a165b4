namespace QuariVan
{
    public class Polygon
    {
        /// <summary>
        /// Whether the point lies within radius metres of the centre (center_y latitude,
        /// center_x longitude); a point on the circle counts as inside.
        /// </summary>
        public static bool IsInsideCircle(double radius, double latitude, double longitude, double center_y, double center_x)
        {
            return new GeoCoordinate(center_y, center_x).GetDistanceTo(new GeoCoordinate(latitude, longitude)) <= radius;
        }
    }
}
