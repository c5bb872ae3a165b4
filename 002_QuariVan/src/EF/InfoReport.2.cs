/*
 * Maps an InfoReport row holding free-text details for one location report, linked one-to-one
 * through Report_ID.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace QuariVan.EF
{
    [Table("InfoReport")]
    public class InfoReport
    {
        public long ID { get; set; }
        public string Info_Details { get; set; }
        public DateTime? Generated_Utc { get; set; }


        /// <summary>
        /// Foreign Key
        /// </summary>
        [ForeignKey("LocationReport")]
        public long Report_ID { get; set; }
        public virtual LocationReport LocationReportCore { get; set; }

        /// <summary>
        /// The copy carries Info_Details and Report_ID only; ID and Generated_Utc stay at their
        /// defaults.
        /// </summary>
        public InfoReport Clone() {
            return new InfoReport
            {
                Info_Details = Info_Details,
                Report_ID = this.Report_ID
            };
        }
    }
}
