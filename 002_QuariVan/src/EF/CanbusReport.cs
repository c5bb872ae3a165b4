/*
 * Maps a canbus_reports row, the CAN bus part of a location report, tied one-to-one to
 * LocationReport through Report_ID as CoreContext configures it.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace QuariVan.EF
{
    [Table("canbus_reports")]
    public class CanbusReport
    {
        public long id { get; set; }

        public int class_id { get; set; }
        public string class_name { get; set; }

        public string Info_Details { get; set; }
        public DateTime? Generated_Utc { get; set; }


        /// <summary>
        /// Foreign Key
        /// </summary>
        [ForeignKey("LocationReport")]
        public long Report_ID { get; set; }
        public virtual LocationReport LocationReportCore { get; set; }

        /// <summary>
        /// The copy keeps Report_ID, class_id and class_name only; id, Info_Details, Generated_Utc
        /// and the navigation property stay at their defaults.
        /// </summary>
        public CanbusReport Clone() {
            return new CanbusReport
            {
                Report_ID = Report_ID,
                class_id = class_id,
                class_name = class_name
            };
        }
    }
}
