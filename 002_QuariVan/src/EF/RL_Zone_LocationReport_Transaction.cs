using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace QuariVan.EF
{
    /// <summary>
    /// One zone entry or exit of a device: ZoneType holds the EZoneType, ReportID the report that
    /// caused it.
    /// </summary>
    [Table("RL_Zone_LocationReport_Transaction")]
    public class RL_Zone_LocationReport_Transaction
    {
        public long ID { get; set; }
        public int ZoneID { get; set; }
        public int DevID { get; set; }
        public long ReportID { get; set; }
        public int ZoneType { get; set; }
        public Nullable<System.DateTime> TransactionDateTime { get; set; }

        [NotMapped]
        public EZoneType EType => (EZoneType)ZoneType;
    }
}
