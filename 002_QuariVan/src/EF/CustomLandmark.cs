/*
 * Represents a named circular landmark by center and radius and answers questions about a point:
 * whether it lies inside, how far away it is, and its bearing from the center. Every method reads
 * Latitude and Longitude through .Value, and IsInside reads Radius too, so they throw
 * InvalidOperationException when those are null.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Common;

namespace QuariVan.EF
{
    [Table("CustomLandmark")]
    public class CustomLandmark
    {
        public int ID { get; set; }
        public string PlaceName { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public bool? IsEnabled { get; set; }


        /// <summary>Radius of circle from center</summary>
        public double? Radius { get; set; }


        public bool IsInside(string latitudeStr, string longitudeStr)
        {

            double latitude = Convert.ToDouble(latitudeStr);
            double longitude = Convert.ToDouble(longitudeStr);

            return IsInside(latitude, longitude);
        } // bool IsInside

        public bool IsInside(double latitude, double longitude)
        {

            double radius = Radius.Value; // meter
            double center_y = Latitude.Value;
            double center_x = Longitude.Value;


            return Polygon.IsInsideCircle(radius, latitude, longitude, center_y, center_x);
        }


        public double GetDistanceTo(double latitude, double longitude)
        {
            var centerCoor = new GeoCoordinate(Latitude.Value, Longitude.Value);
            var locationCoor = new GeoCoordinate(latitude, longitude);

            return centerCoor.GetDistanceTo(locationCoor);
        } // double GetDistanceTo

        public double GetDistanceKmTo(double latitude, double longitude)
        {
            // Meters to kilometres rounded to two decimals, e.g. 12345.6 m gives 12.35.
            return Math.Round(GetDistanceTo(latitude, longitude) / 1000, 2);
        } // double GetDistanceKmTo

        public double GetDegreeBearing(double lat, double lng)
        {
            return Helper.DegreeBearing(Latitude.Value, Longitude.Value, lat, lng);
        }

        public string GetDirectionBearing(double lat, double lng)
        {
            // Convert.ToInt32 rounds to the nearest whole degree, halves to even, so 89.5 and 90.5
            // both become 90.
            return Helper.degreeToDirection(Convert.ToInt32(GetDegreeBearing(lat, lng)));
        }
    } // public class CustomLandmark
}
