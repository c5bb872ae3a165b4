using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Linq;

namespace QuariVan.EF
{
    /// <summary>
    /// A polygon area; ZoneType holds the EZoneType of the crossings that are reported.
    /// </summary>
    [Table("Zone")]
    public class Zone
    {
        public int ID { get; set; }
        public Nullable<int> ZoneType { get; set; }
        public Nullable<bool> Deleted { get; set; }

        [ForeignKey("ZoneID")]
        public virtual ICollection<ZonePoint> ZonePoints { get; set; }

        [NotMapped]
        public EZoneType EType => (EZoneType)(ZoneType ?? 0);

        /// <summary>
        /// Whether the position lies inside the polygon (ray casting). Null when the position is
        /// not a number or the zone has fewer than three points.
        /// </summary>
        public bool? IsInside(string latitudeStr, string longitudeStr)
        {
            double latitude, longitude;
            if (!double.TryParse(latitudeStr, NumberStyles.Float, CultureInfo.InvariantCulture, out latitude) ||
                !double.TryParse(longitudeStr, NumberStyles.Float, CultureInfo.InvariantCulture, out longitude))
                return null;

            var points = (ZonePoints ?? new List<ZonePoint>()).OrderBy(p => p.Sequence).ToList();
            if (points.Count < 3)
                return null;

            bool inside = false;
            for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
            {
                if ((points[i].Latitude > latitude) != (points[j].Latitude > latitude) &&
                    longitude < (points[j].Longitude - points[i].Longitude) * (latitude - points[i].Latitude) /
                                (points[j].Latitude - points[i].Latitude) + points[i].Longitude)
                {
                    inside = !inside;
                }
            }
            return inside;
        }
    }
}
