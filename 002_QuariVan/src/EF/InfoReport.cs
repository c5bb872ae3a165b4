using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace QuariVan.EF
{
    [Table("InfoReport")]
    public class InfoReport
    {
        #region properties

        public long ID { get; set; }
        public string Info_Details { get; set; }
        public Nullable<System.DateTime> Generated_Utc { get; set; }

        [ForeignKey("LocationReport")]
        public long Report_ID { get; set; }
        public virtual LocationReport LocationReportCore { get; set; }

        #endregion properties

        // only used to make a copy of the current record, to be inserted to the staging table
        public InfoReport Clone()
        {
            // ID and Generated_Utc are left at their defaults, so the copy reuses no key.
            // Report_ID still holds the source report's ID.
            return new InfoReport()
            {
                Info_Details = Info_Details,
                Report_ID = Report_ID,
            };
        }
    }
}
