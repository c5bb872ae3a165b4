using System.ComponentModel.DataAnnotations.Schema;

namespace QuariVan.EF
{
    /// <summary>
    /// One corner of a Zone's polygon; Sequence orders the corners.
    /// </summary>
    [Table("ZonePoint")]
    public class ZonePoint
    {
        public int ID { get; set; }
        public int ZoneID { get; set; }
        public int Sequence { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }
}
